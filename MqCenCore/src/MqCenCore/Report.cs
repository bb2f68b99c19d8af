using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The values given to a report's parameters, in order: they take the places of %1, %2, … in
    /// the conditions of its query.
    /// </summary>
    public class ReportParameters
    {
        public List<string> Values { get; set; } = new List<string>();
    }

    /// <summary>
    /// A report's parameters as the views send them: the query keys P1, P2, ….
    /// </summary>
    public class ReportParametersCollection : ReportParameters
    {
        public ReportParametersCollection(VNProject project)
        {
        }

        public void LoadFromQueryString(NameValueCollection qs)
        {
            Values = new List<string>();
            for (int i = 1; qs["P" + i] != null; i++)
                Values.Add(qs["P" + i]);
        }
    }

    /// <summary>
    /// A report of a project (tblReports in the definitions store: nID, nProjectID, tCaption): the
    /// records of a saved query (nQueryID), the columns of a layout (nLayoutID), in an order
    /// (nSortID).
    /// </summary>
    public class Report
    {
        private readonly VNProject _project;
        private readonly int _queryID;
        private readonly int _layoutID;
        private readonly int _sortID;

        internal Report(VNProject project, VNDataRow row)
        {
            _project = project;
            ID = row.GetL("nID");
            Caption = row.Get("tCaption");
            _queryID = row.GetL("nQueryID");
            _layoutID = row.GetL("nLayoutID");
            _sortID = row.GetL("nSortID");
        }

        public int ID { get; }
        public string Caption { get; }

        /// <summary>
        /// The report's list with the parameters' values in place.
        /// </summary>
        public DataListInfo GetDataListInfo(ReportParameters parameters)
        {
            DataListInfo info = new DataListInfo(_project, _queryID, _layoutID, _sortID) { FieldColumnsTemplate = MqQueryEngine.FieldAliasTemplateEnum.Caption };
            info.Conditions.ReplaceParameters(_project, (parameters?.Values ?? new List<string>()).ToArray());
            return info;
        }

        /// <summary>
        /// The SELECT that gives the report's rows.
        /// </summary>
        public string GetDataSourceSQL(ReportParametersCollection parameters)
        {
            return GetDataListInfo(parameters).GetSQL();
        }
    }

    public class ReportCollection
    {
        private readonly VNProject _project;

        internal ReportCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The project's report, or null.
        /// </summary>
        public Report Get(int id)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblReports");
            st.AddEqualCondition("nID", id);
            st.AddEqualCondition("nProjectID", _project.ID);
            DataSet ds = _project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st);
            return ds.Tables[0].Rows.Count == 0 ? null : new Report(_project, new VNDataRow(ds.Tables[0].Rows[0]));
        }
    }

    /// <summary>
    /// Runs a project's reports.
    /// </summary>
    public class ReportsMgr
    {
        private readonly VNProject _project;

        public ReportsMgr(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The report's rows as CSV: a header line of the columns' captions, values in double
        /// quotes, comma separated, lines ending in CRLF. A report the project lacks throws.
        /// </summary>
        public string ExportReportToCSV(int id, ReportParameters parameters)
        {
            Report report = _project.Reports.Get(id);
            if (report == null)
                throw new ArgumentException("Report " + id + " is not a report of project " + _project.Name);
            return VNDataSet.ToCSV(report.GetDataListInfo(parameters).GetRows(), true, "\r\n", ",", "\"");
        }
    }

    public partial class VNProject
    {
        public ReportCollection Reports
        {
            get { return new ReportCollection(this); }
        }
    }
}
