/*
 * Exports one query rule to a single file. The query's rows are written as CSV or as ADO XML. The
 * file is then copied to the upload folder or handed to the file transfer, and the local copy is
 * deleted. The merge column list is fixed once in the constructor from the organization and
 * location settings and reused for every export by this instance. Failures inside QueryAndTransfer
 * and DoQueryAndTransfer are logged rather than thrown, so the caller gets no signal of success or
 * failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Windows.Controls;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    class ESA_EntGrpQuery_OneFile : IQueryExporter
    {
        string _outputPath;
        ExtConnectorSettings _settings;
        string[] _mergeToSID;

        public ESA_EntGrpQuery_OneFile(string outputPath, ExtConnectorSettings settings)
        {
            _outputPath = outputPath;
            _settings = settings;

            SetMergeSID();
        }

        /// <summary>
        /// With OrganizationID "O" and LocationID empty, the list is tSID, Organization; with
        /// neither set, the field stays null and SaveToADOXML receives null.
        /// </summary>
        void SetMergeSID()
        {
            if (!String.IsNullOrEmpty(_settings.OrganizationID))
            {
                if (!String.IsNullOrEmpty(_settings.LocationID))
                {
                    _mergeToSID = new string[] { "tSID", "Organization", "Location" };
                } else
                {
                    _mergeToSID = new string[] { "tSID", "Organization" };
                }
            } else if (!String.IsNullOrEmpty(_settings.LocationID))
            {
                _mergeToSID = new string[] { "tSID", "Location" };
            }
        }

        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";
            try
            {
                MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.QueryAndTransfer, Querying external source " + dsSource.DatabaseFullName +
                                "\nGenerating files to folder: " + _outputPath + "\nBase file:" + queryRule.OutputBaseFile +
                                "\nBase Query:" + queryRule.SQLQuery);

                // The count only feeds the log text; DoQueryAndTransfer runs the query again to
                // export it.
                int qryCount = dsSource.GetCount(queryRule.SQLQuery);
                log = "\t\tQueryAndTransfer query rule " + queryRule.OutputBaseFile + "\n\t\tTotal entities:" + qryCount  ;

                // The file is written in the output path under the rule's base file name, and the
                // same file name is used on the upload side.
                string resultFilePath = Path.Combine(_outputPath, queryRule.OutputBaseFile);
                DoQueryAndTransfer(queryRule.SQLQuery, dsSource, resultFilePath, queryRule.UploadServerFolder, fileTx);

                MqEventLog.LogInformation(log);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        void DoQueryAndTransfer(SQLStatement sql, CyneZo.VNDataStore dsSrc, string baseExportFilePath, string uploadServerFolder, ExtSystemFileTx fileTx)
        {
            try
            {
                bool isCSVFile = baseExportFilePath.EndsWith(".csv");

                MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.DoQueryAndTransfer, " +
                                "\nTransfer file:" + baseExportFilePath +
                                "\nSQL:" + sql, MqEventLog.EventLogLevel.LogVerbose);
                DataSet dsEntDetail = dsSrc.ExecuteQuery(sql.GetSQL());
                // A missing or empty result writes no file and uploads nothing, so a previous file
                // on the server stays in place.
                if (dsEntDetail != null && dsEntDetail.Tables.Count > 0 && dsEntDetail.Tables[0].Rows.Count > 0)
                {
                    VNDataTable exportTable = new VNDataTable(dsEntDetail.Tables[0]);
                    if (isCSVFile)
                    {
                        CSV.DataTableToCSVFile(exportTable.Table, baseExportFilePath);
                    }
                    else
                    {
                        exportTable.SaveToADOXML(baseExportFilePath, _mergeToSID, "tSID", "_");
                    }

                    //Upload
                    if (Directory.Exists(uploadServerFolder))
                    {
                        string serverPath = Path.Combine(uploadServerFolder, Path.GetFileName(baseExportFilePath));

                        // An existing server file is backed up before the copy overwrites it.
                        if (File.Exists(serverPath))
                        {
                            MqFileUtils.Backup(serverPath);
                        }

                        File.Copy(baseExportFilePath, serverPath, true);
                    }
                    else
                    {
                        fileTx.Transfer(baseExportFilePath, uploadServerFolder);
                    }
                    // Reached only after the copy or transfer returns; if either throws, the catch
                    // below skips this step and the local file remains.
                    File.Delete(baseExportFilePath);
                }
                else
                {
                    MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.DoQueryAndTransfer, No data returned in query from source. ", MqEventLog.EventLogLevel.LogVerbose);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
