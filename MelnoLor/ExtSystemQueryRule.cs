using System;
using System.Data;
using System.IO;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MelnoLor
{
    /// <summary>
    /// One export rule of a connector: a row of the rules file with the columns tOutputBaseFile
    /// (a name ending in .csv is one CSV file, any other name the base of the range files),
    /// tSQLSelect (default *), tSQLFrom, tSQLWhere, tSQLOrderBy, tUploadServerFolder and
    /// tFilterField (when set, software that is not licensed is left out by that column).
    /// </summary>
    class ExtSystemQueryRule
    {
        readonly ISQLQueryFilesExternalDataConnector _connector;

        public ExtSystemQueryRule(ISQLQueryFilesExternalDataConnector connector)
        {
            _connector = connector;
        }

        public string OutputBaseFile { get; private set; }
        public SQLStatement SQLQuery { get; private set; }
        public string UploadServerFolder { get; private set; }
        public string FilterField { get; private set; }

        /// <summary>
        /// Reads the rules file of the connector folder; null when it is missing or has no rules.
        /// </summary>
        public static DataTable LoadQueryRules(string folder)
        {
            DataTable rules = null;
            try
            {
                string file = Path.Combine(folder, ExtConnectorConfiguration.QUERY_RULES_FILE);
                if (File.Exists(file))
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(file);
                    if (ds.Tables.Count > 0)
                        rules = ds.Tables[0];
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return rules;
        }

        /// <summary>
        /// Takes the rule from the row, with the connector's select additions; false when the
        /// row names no output file or no source.
        /// </summary>
        public bool Load(DataRow row)
        {
            OutputBaseFile = VNDataRow.Get(row, "tOutputBaseFile");
            string select = VNDataRow.Get(row, "tSQLSelect");
            SQLQuery = new SQLStatement
            {
                Select = (String.IsNullOrWhiteSpace(select) ? "*" : select) + _connector.GetSelectAppend(),
                From = VNDataRow.Get(row, "tSQLFrom"),
                Where = VNDataRow.Get(row, "tSQLWhere"),
                OrderBy = VNDataRow.Get(row, "tSQLOrderBy")
            };
            UploadServerFolder = VNDataRow.Get(row, "tUploadServerFolder");
            FilterField = VNDataRow.Get(row, "tFilterField");
            if (!String.IsNullOrEmpty(FilterField))
                SWApplicationFilter.Apply_IncludeOnlyLicensedApplications(this);
            return !String.IsNullOrWhiteSpace(OutputBaseFile) && !String.IsNullOrWhiteSpace(SQLQuery.From);
        }
    }
}
