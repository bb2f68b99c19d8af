using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    /// <summary>
    /// Exports a query rule in ranges of RANGE_SIZE rows, each kept as LAST data in
    /// base_first-last.range.xml. A range's rows are compared by tSID with the LAST data of the
    /// same range (and, for rows not there, of the other ranges); only the new and changed rows
    /// are written to base_first-last.diff.xml and delivered like the one-file export. Without
    /// LAST data (first run, or after the Saturday deletion) every row is delivered.
    /// </summary>
    class ESA_EntGrpQuery_DiffPerEntity_VarFiles : IQueryExporter
    {
        public const int RANGE_SIZE = 500;
        const string UNIQUE_FIELD = "tSID";

        string _outputPath;
        string[] _mergeToSID;

        public ESA_EntGrpQuery_DiffPerEntity_VarFiles(string outputPath, ExtConnectorSettings settings)
        {
            _outputPath = outputPath;
            // tSID is merged with the configured Organization and Location IDs, as in the one-file export.
            string[] merge = new[] { UNIQUE_FIELD, String.IsNullOrEmpty(settings.OrganizationID) ? null : "Organization",
                                     String.IsNullOrEmpty(settings.LocationID) ? null : "Location" }.Where(c => c != null).ToArray();
            _mergeToSID = merge.Length > 1 ? merge : null;
        }

        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";
            try
            {
                MqEventLog.LogInformation("ESA_EntGrpQuery_DiffPerEntity_VarFiles.QueryAndTransfer, " + queryRule.OutputBaseFile + " to " + _outputPath + ": " + queryRule.SQLQuery);
                DataSet ds = dsSource.ExecuteQuery(queryRule.SQLQuery.GetSQL());
                if (ds != null)
                {
                    DataTable all = ds.Tables[0];
                    int changed = 0;
                    for (int first = 1; first <= all.Rows.Count; first += RANGE_SIZE)
                    {
                        // tSID is text, so that the Organization and Location can be merged into it.
                        DataTable range = all.Clone();
                        if (range.Columns.Contains(UNIQUE_FIELD))
                            range.Columns[UNIQUE_FIELD].DataType = typeof(string);
                        for (int i = first - 1; i < Math.Min(first - 1 + RANGE_SIZE, all.Rows.Count); i++)
                            range.ImportRow(all.Rows[i]);
                        changed += ExportRange(queryRule, range, first, first + RANGE_SIZE - 1, fileTx);
                    }
                    log = "\t\tQueryAndTransfer query rule " + queryRule.OutputBaseFile + "\n\t\tTotal entities:" + all.Rows.Count + "\n\t\tSent:" + changed;
                    MqEventLog.LogInformation(log);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Returns the number of rows delivered.
        /// </summary>
        int ExportRange(ExtSystemQueryRule queryRule, DataTable range, int first, int last, ExtSystemFileTx fileTx)
        {
            string rangeFile = Path.Combine(_outputPath, queryRule.OutputBaseFile + DataRangeFile.FileSuffix(first, last));
            string diffFile = Path.Combine(_outputPath, queryRule.OutputBaseFile + DataRangeFile.FileDiffSuffix(first, last));

            VNDataTable diff = new VNDataTable(range.Copy());
            List<string> ids = range.Rows.Cast<DataRow>().Select(r => VNDataRow.Get(r, UNIQUE_FIELD)).ToList();
            diff.CompareAndRemoveUnchanged(rangeFile, ids, UNIQUE_FIELD, null, out TableComparisonResults results);
            string[] otherRanges = LastData.Files(_outputPath, queryRule.OutputBaseFile).Where(f => !String.Equals(f, rangeFile, StringComparison.OrdinalIgnoreCase)).ToArray();
            diff.SearchRowsInFiles(otherRanges, results.IDsNotFound, UNIQUE_FIELD, null, ref results);

            int count = diff.Table.Rows.Count;
            if (count > 0)
            {
                diff.SaveToADOXML(diffFile, _mergeToSID, UNIQUE_FIELD, "_");
                if (Directory.Exists(queryRule.UploadServerFolder))
                {
                    string serverPath = Path.Combine(queryRule.UploadServerFolder, Path.GetFileName(diffFile));
                    if (File.Exists(serverPath))
                        MqFileUtils.Backup(serverPath);
                    File.Copy(diffFile, serverPath, true);
                }
                else
                {
                    fileTx.Transfer(diffFile, queryRule.UploadServerFolder);
                }
                File.Delete(diffFile);
            }
            // Saved after the delivery, so rows that failed to go out are sent again next time.
            new VNDataTable(range).SaveToADOXML(rangeFile);
            return count;
        }
    }
}
