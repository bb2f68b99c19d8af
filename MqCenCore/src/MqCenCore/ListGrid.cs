using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A list of a project's records as XML for the views' list grids.
    /// </summary>
    public class ListGrid
    {
        private readonly VNProject _project;

        public ListGrid(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// &lt;List Project= Count=&gt; with one &lt;Rec ID=&gt; per row (and URL=, the record in the
        /// project's first view, when AddRecordURL) holding an &lt;F N=&gt; per column.
        /// </summary>
        public string GetXMLList(DataListInfo info)
        {
            DataTable rows = info.GetRows();
            WebView view = info.AddRecordURL ? _project.WebViews.FirstOrDefault() : null;
            XElement list = new XElement("List", new XAttribute("Project", _project.Name), new XAttribute("Count", rows.Rows.Count));
            foreach (DataRow row in rows.Rows)
            {
                int id = MqCenUtils.IfNullL(row[0]);
                XElement rec = new XElement("Rec", new XAttribute("ID", id));
                if (view != null)
                    rec.Add(new XAttribute("URL", view.URL + (view.URL.Contains("?") ? "&" : "?") + "RecID=" + id));
                foreach (DataColumn column in rows.Columns.Cast<DataColumn>().Skip(1))
                    rec.Add(new XElement("F", new XAttribute("N", column.ColumnName), MqCenUtils.IfNull(row[column])));
                list.Add(rec);
            }
            return list.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// A field that shows a list of records of another project that belong to the record
    /// (tblDtsFieldRecordLists: nFieldID, nSourceProjectID, nQueryID, nLayoutID, nSortID); the
    /// query's conditions take the record's ID as %1.
    /// </summary>
    public class DtsField_DtsRecordList
    {
        private readonly int _queryID;
        private readonly int _layoutID;
        private readonly int _sortID;

        public DtsField_DtsRecordList(DtsRecord record, Field field)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblDtsFieldRecordLists");
            st.AddEqualCondition("nFieldID", field.ID);
            DataSet ds = record.Project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st);
            if (ds.Tables[0].Rows.Count == 0)
                throw new ArgumentException("Field " + field.ID + " is not a list of records");
            VNDataRow row = new VNDataRow(ds.Tables[0].Rows[0]);
            DataSourceProject = record.Project.Session.Projects.Get(row.GetL("nSourceProjectID"));
            _queryID = row.GetL("nQueryID");
            _layoutID = row.GetL("nLayoutID");
            _sortID = row.GetL("nSortID");
        }

        /// <summary>
        /// The project whose records the list shows.
        /// </summary>
        public VNProject DataSourceProject { get; }

        public DataListInfo GetDataListInfo()
        {
            return new DataListInfo(DataSourceProject, _queryID, _layoutID, _sortID);
        }
    }
}
