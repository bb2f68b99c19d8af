using System;
using System.Collections.Generic;
using System.Data;

using CyneZo;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A session on the program's data. The definitions database (MqCenDef) lists the projects
    /// (tblProjects) and which database serves each kind of data store (tblDataStores; project 0
    /// for the program as a whole).
    /// </summary>
    public partial class MqCensusSessionCore
    {
        public const string DEFINITIONS_DATABASE = "MqCenDef";

        private string _serverSettingsFile = "";
        private readonly Dictionary<string, VNDataStore> _databases = new Dictionary<string, VNDataStore>(StringComparer.OrdinalIgnoreCase);
        private DataTable _storeMap;

        public MqCensusSessionCore()
        {
            Projects = new ProjectCollection(this);
            Settings = new ConfigurationItemManager(this);
        }

        /// <summary>
        /// A session for the host application, on the configured server.
        /// </summary>
        public MqCensusSessionCore(MqCenX20.IMqCenApp cenApp) : this()
        {
            CenSessionApp = cenApp;
        }

        public MqCenX20.IMqCenApp CenSessionApp { get; }
        public ProjectCollection Projects { get; }
        public ConfigurationItemManager Settings { get; }

        /// <summary>
        /// The record ID of the session's user in the users project; 0 when nobody logged on.
        /// </summary>
        public int GetUserID()
        {
            return _userID;
        }

        private int _userID;

        /// <summary>
        /// Opens the session as a user of the users project (by UserName), on the server that the
        /// session file names. False when the server or the user cannot be found.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            return OpenTrustedSession(user, cenSessionFile);
        }

        public bool OpenTrustedSession(string user, string cenSessionFile)
        {
            CloseSession();
            _serverSettingsFile = cenSessionFile ?? "";
            try
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.AddEqualCondition(UserAccount.DtsFields.UserName, user);
                _userID = Projects.GetUsersProject().Records.GetFirstID(st);
                if (_userID == ChoiceTable.ID_NotFound)
                {
                    MqEventLog.LogWarning("OpenTrustedSession, user " + user + " not found");
                    _userID = 0;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public void CloseSession()
        {
            _userID = 0;
            _databases.Clear();
            _storeMap = null;
            Projects.Clear();
        }

        /// <summary>
        /// The program's store of a type, or null when the program has none of that type.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType dsType)
        {
            return DataStore(dsType, 0);
        }

        public VNDataStore GetUsersDataStore()
        {
            return DataStore(VNDataStore.DataStoreType.Users);
        }

        /// <summary>
        /// The store of a type for a project: its own row in tblDataStores, else the program's.
        /// </summary>
        internal VNDataStore DataStore(VNDataStore.DataStoreType dsType, int projectID)
        {
            if (_storeMap == null)
                _storeMap = GetDatabase(DEFINITIONS_DATABASE).ExecuteQuery("SELECT nProjectID, nDSType, tDatabase FROM tblDataStores").Tables[0];
            foreach (int id in new[] { projectID, 0 })
            {
                foreach (DataRow row in _storeMap.Rows)
                {
                    if (MqCenUtils.IfNullL(row["nProjectID"]) == id && MqCenUtils.IfNullL(row["nDSType"]) == (int)dsType)
                        return GetDatabase(MqCenUtils.IfNull(row["tDatabase"]));
                }
            }
            return null;
        }

        /// <summary>
        /// One store per database for the whole session.
        /// </summary>
        internal VNDataStore GetDatabase(string database)
        {
            VNDataStore ds;
            if (!_databases.TryGetValue(database, out ds))
            {
                ds = new VNDataStore(SQLServerManager.ConnectionString(database, _serverSettingsFile), database);
                _databases[database] = ds;
            }
            return ds;
        }
    }

    /// <summary>
    /// The session's projects, read from tblProjects and kept once opened.
    /// </summary>
    public partial class ProjectCollection : IEnumerable<VNProject>
    {
        private readonly MqCensusSessionCore _session;
        private readonly Dictionary<int, VNProject> _projects = new Dictionary<int, VNProject>();

        internal ProjectCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        internal void Clear()
        {
            _projects.Clear();
        }

        /// <summary>
        /// Forgets the opened project, so that the next Get reads it again.
        /// </summary>
        internal void Remove(int id)
        {
            _projects.Remove(id);
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return Get((int)template);
        }

        /// <summary>
        /// The project, or null when there is none with this ID.
        /// </summary>
        public VNProject Get(int id)
        {
            VNProject project;
            if (!_projects.TryGetValue(id, out project))
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.SelectAll("tblProjects");
                st.AddEqualCondition("nID", id);
                VNDataRow row = _session.GetDatabase(MqCensusSessionCore.DEFINITIONS_DATABASE).GetRow(st);
                if (row == null)
                    return null;
                project = new VNProject(_session, row.DataRow);
                _projects[id] = project;
            }
            return project;
        }

        /// <summary>
        /// The project of this name (any case), or null.
        /// </summary>
        public VNProject Get(string name)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("nID", "tblProjects");
            st.AddEqualCondition("tName", name);
            VNDataRow row = _session.GetDatabase(MqCensusSessionCore.DEFINITIONS_DATABASE).GetRow(st);
            return row == null ? null : Get(row.GetL("nID"));
        }

        public bool Exists(int id)
        {
            return Get(id) != null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.Users);
        }

        /// <summary>
        /// The IDs of the projects that have the feature or service (tblProjectFeatures).
        /// </summary>
        public IEnumerable<int> GetProjectsToService(string serviceType)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("nProjectID", "tblProjectFeatures");
            st.AddEqualCondition("tFeature", serviceType);
            st.Sort("nProjectID");
            return IDs(st);
        }

        /// <summary>
        /// Every project of tblProjects, in ID order.
        /// </summary>
        public IEnumerator<VNProject> GetEnumerator()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("nID", "tblProjects");
            st.Sort("nID");
            foreach (int id in IDs(st))
                yield return Get(id);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<int> IDs(SQLStatementBuilder st)
        {
            DataSet ds = _session.GetDatabase(MqCensusSessionCore.DEFINITIONS_DATABASE).ExecuteQuery(st);
            List<int> ids = new List<int>();
            foreach (DataRow row in ds.Tables[0].Rows)
                ids.Add(MqCenUtils.IfNullL(row[0]));
            return ids;
        }

    }
}
