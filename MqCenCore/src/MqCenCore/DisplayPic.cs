using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An icon: the picture of a record (ProjectID, RecordID) or of a view (ViewID), at a path
    /// that is a file on this machine or an address.
    /// </summary>
    public class ViewDisplayPic
    {
        public int ViewID { get; set; }
        public int ProjectID { get; set; }
        public int RecordID { get; set; }
        public string Path { get; set; } = "";
        public DisplayPic.PathType PathType { get; set; } = DisplayPic.PathType.URL;

        internal static DisplayPic.PathType TypeOf(string path)
        {
            return path != "" && File.Exists(path) ? DisplayPic.PathType.FILESYSTEM : DisplayPic.PathType.URL;
        }
    }

    /// <summary>
    /// The icon shown for a record in a view: the record's own picture (its DisplayPic field),
    /// else the view's icon for the record's type, else the view's default icon. The views'
    /// icons are rows of tblViewIcons (nViewID, nTypeID, tPath; type 0 is the default).
    /// </summary>
    public class DisplayPic
    {
        public enum PathType
        {
            URL,
            FILESYSTEM
        }

        public const string FIELD_NAME = "DisplayPic";
        private readonly VNProject _project;
        private readonly int _recordID;
        private readonly int _viewID;
        private readonly int _typeID;
        private readonly List<ViewDisplayPic> _defaults;

        /// <summary>
        /// defaults holds the views' default icons already read; those read here are added.
        /// </summary>
        public DisplayPic(VNProject project, int recordID, int viewID, int typeID, List<ViewDisplayPic> defaults)
        {
            _project = project;
            _recordID = recordID;
            _viewID = viewID;
            _typeID = typeID;
            _defaults = defaults;
        }

        /// <summary>
        /// The view's icon for the type (Path "" when it has none).
        /// </summary>
        public ViewDisplayPic AltPath()
        {
            return ViewIcon(_project.DataStore(VNDataStore.DataStoreType.cenDef), _viewID, _typeID);
        }

        /// <summary>
        /// The view's default icon (Path "" when it has none).
        /// </summary>
        public ViewDisplayPic DefaultPath()
        {
            ViewDisplayPic pic = _defaults.Find(x => x.ViewID == _viewID);
            if (pic == null)
            {
                pic = ViewIcon(_project.DataStore(VNDataStore.DataStoreType.cenDef), _viewID, 0);
                if (pic.Path != "")
                    _defaults.Add(pic);
            }
            return pic;
        }

        /// <summary>
        /// The record's icon: its own picture, else the view's icon for the type, else the view's
        /// default icon.
        /// </summary>
        public ViewDisplayPic Get()
        {
            ViewDisplayPic pic = RecordPic(_project, _recordID);
            if (pic.Path == "")
                pic = AltPath();
            if (pic.Path == "")
                pic = DefaultPath();
            return pic;
        }

        /// <summary>
        /// The picture the record's DisplayPic field names (Path "" when none).
        /// </summary>
        internal static ViewDisplayPic RecordPic(VNProject project, int recordID)
        {
            Field field = project.Fields.GetField(FIELD_NAME, true);
            string path = "";
            if (field != null && recordID > 0)
                path = MqCenUtils.IfNull(project.Records.GetRecord(recordID)?.GetFieldValue(field.ID)).Trim();
            return new ViewDisplayPic { ProjectID = project.ID, RecordID = recordID, Path = path, PathType = ViewDisplayPic.TypeOf(path) };
        }

        internal static List<ViewDisplayPic> ViewIcons(VNDataStore defStore, SQLStatementBuilder st)
        {
            List<ViewDisplayPic> icons = new List<ViewDisplayPic>();
            foreach (DataRow row in defStore.ExecuteQuery(st).Tables[0].Rows)
            {
                string path = VNDataRow.Get(row, "tPath");
                icons.Add(new ViewDisplayPic { ViewID = VNDataRow.GetL(row, "nViewID"), Path = path, PathType = ViewDisplayPic.TypeOf(path) });
            }
            return icons;
        }

        private static ViewDisplayPic ViewIcon(VNDataStore defStore, int viewID, int typeID)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblViewIcons");
            st.AddEqualCondition("nViewID", viewID);
            st.AddEqualCondition("nTypeID", typeID);
            return ViewIcons(defStore, st).FirstOrDefault() ?? new ViewDisplayPic { ViewID = viewID };
        }
    }

    /// <summary>
    /// Keeps the icons in memory: the views' default icons and the records' own pictures, read as
    /// the user of the service logon-info file.
    /// </summary>
    public class ViewIconCache
    {
        private readonly List<ViewDisplayPic> _defaults;
        private readonly List<ViewDisplayPic> _uploaded;

        public ViewIconCache(List<ViewDisplayPic> defaults, List<ViewDisplayPic> uploaded)
        {
            _defaults = defaults;
            _uploaded = uploaded;
        }

        /// <summary>
        /// Reads again every view's default icon and every record picture of the projects that
        /// have a DisplayPic field.
        /// </summary>
        public void PreloadAllIcons()
        {
            WithSession(session =>
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.SelectAll("tblViewIcons");
                st.AddEqualCondition("nTypeID", 0);
                List<ViewDisplayPic> defaults = DisplayPic.ViewIcons(session.DataStore(VNDataStore.DataStoreType.cenDef), st);
                List<ViewDisplayPic> uploaded = new List<ViewDisplayPic>();
                foreach (VNProject project in session.Projects)
                {
                    Field field = project.Fields.GetField(DisplayPic.FIELD_NAME, true);
                    if (field == null)
                        continue;
                    st = new SQLStatementBuilder();
                    st.Select(project.MainTable, new[] { "nID", field.Name });
                    st.AddCondition_IsNotNull(field.Name);
                    foreach (DataRow row in project.DataStore().ExecuteQuery(st).Tables[0].Rows)
                    {
                        string path = VNDataRow.Get(row, field.Name).Trim();
                        if (path != "")
                            uploaded.Add(new ViewDisplayPic { ProjectID = project.ID, RecordID = VNDataRow.GetL(row, "nID"), Path = path, PathType = ViewDisplayPic.TypeOf(path) });
                    }
                }
                lock (_defaults)
                {
                    _defaults.Clear();
                    _defaults.AddRange(defaults);
                }
                lock (_uploaded)
                {
                    _uploaded.Clear();
                    _uploaded.AddRange(uploaded);
                }
            });
        }

        /// <summary>
        /// Reads the picture of one record again.
        /// </summary>
        public void Update(int project, int id)
        {
            WithSession(session =>
            {
                ViewDisplayPic pic = DisplayPic.RecordPic(session.Projects.Get(project), id);
                lock (_uploaded)
                {
                    _uploaded.RemoveAll(x => x.ProjectID == project && x.RecordID == id);
                    if (pic.Path != "")
                        _uploaded.Add(pic);
                }
            });
        }

        private static void WithSession(Action<MqCensusSessionCore> work)
        {
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile))
                throw new InvalidOperationException("ViewIconCache: no session for user " + logon.User);
            try
            {
                work(session);
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
