/*
 * Imports asset rows from a spreadsheet file. It reads the file into a DataTable, lets the
 * converter load mappings for its columns in the asset project, runs the generic ImportProcess
 * over the rows, and then backs the file up. A missing file, an unread table or any exception
 * gives false instead of an error to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    public partial class ExcelImporter
    {
        /// <summary>Imports the assets of the given file by a device import rule: each row is
        /// converted by ExcelAssetsDataConverter, matched and then added or updated.</summary>
        /// <param name="filePath">Full File path</param>
        /// <param name="rule">Device import rule to control which data is imported</param>
        /// <returns>True- if imported, False if not</returns>
        private bool ImportAssetsFromFile(string filePath, DeviceImportRule rule)
        {
            // Stays false unless every step below finishes; an exception after the import but
            // before the backup still returns false.
            bool success = false;
            try
            {
                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    ImportRule impRule = rule.ImpRuleDefinition;
                    impRule.Logger.LogInformation("Importing from " + filePath + " \r\n" + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n");
                    // A null table ends the method with false, with nothing imported or backed up.
                    DataTable srcData = GetSrcData(filePath, true);
                    if (srcData != null)
                    {
                        VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                        ExcelAssetsDataConverter converter = new ExcelAssetsDataConverter(_session, impRule);
                        // Runs before the import, so the mappings for this file's columns are in
                        // place when rows are converted.
                        converter.LoadAdditionalMappings(srcData, assetsProject, impRule);
                        impRule.Logger.LogInformation("Rows to import:" + srcData.Rows.Count);
                        // The rows are copied into a list passed by ref, so the process may change
                        // or replace it.
                        List<DataRow> rows = srcData.Rows.Cast<DataRow>().ToList();
                        ImportProcessParameters parameters = new ImportProcessParameters()
                        {
                            FirstLogHeader = "Assets from " + Path.GetFileName(filePath),
                            LogNumber = LOG_NUMBER,
                            ResetCountersOnStart = true
                        };
                        ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess = new ImportProcess<DataRow, AssetBase, List<DataRow>>(assetsProject, impRule, parameters);
                        importProcess.Import(srcData, ref rows, converter, null);
                        impRule.Logger.LogInformation(DateTime.Now + ": Finished importing assets from the file:" + filePath);
                        // Reached only after Import returns without an exception, so a failed file
                        // is not backed up.
                        MqFileUtils.Backup(filePath);
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }
    }
}
