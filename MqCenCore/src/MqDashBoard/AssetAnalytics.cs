/*
 * Records analytics findings as rows in an AnalyticsResults table kept in the Devices project's
 * local SQL Server data store. One check walks the Google devices in given organisational units
 * and flags each device whose Google status is not DEPROVISIONED; the other flags assets with Lost
 * status whose last active time falls within the past day. Both checks feed AddResult, which
 * inserts one row per finding with a type code and the current time. CreateTable should run first,
 * because AddResult does not check that the table exists; a failed insert is only logged. Every
 * method catches and logs its own exceptions instead of throwing.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyneZo;

namespace MqDashBoard
{
    public class AssetAnalytics
    {
        /// <summary>
        /// Each value is written as an integer to the nType column, so renumbering a member changes
        /// how earlier rows read.
        /// </summary>
        public enum AnalyticsType
        {
            DevicesInDeprovisionedOU_ButNotDeprovisioned = 1,
            LostDevicesWithRecentActivity = 2
        }

        private MqCensusSessionCore _session;
        /// <summary>
        /// Devices project, used to find the lost assets and to run the result inserts.
        /// </summary>
        private VNProject _assetsProj;

        /// <summary>
        /// Table and column names shared by CreateTable and AddResult; they must stay in step with
        /// each other.
        /// </summary>
        private const string TBL_ANALYTICS_RESULTS = "AnalyticsResults";
        private const string FLD_INPUT_00 = "Input00";
        private const string FLD_OUTPUT_00 = "Output00";
        private const string FLD_TS = "dTimestamp";
        private const string FLD_TYPE = "nType";


        public AssetAnalytics(MqCensusSessionCore session)
        {
            _session = session;
            _assetsProj = _session.Projects.Get(VNProject.ProjTemplate.Devices);
        }

        public void GoogleDevicesInDeprovisionedOU_ButNotDeprovisioned_ExcludedOUs(GoogleConnector gc)
        {
            try
            {
                // The values of the import rule's Exclude field are used as the list of
                // deprovisioned organisational units.
                var ouList = gc.ImportRule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.Exclude);
                DevicesInDeprovisionedOU_ButNotDeprovisioned(gc, ouList.Values.ToArray());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void DevicesInDeprovisionedOU_ButNotDeprovisioned(GoogleConnector gc, params string[] deprovisionedOUs)
        {
            try
            {
                // The try block wraps the whole loop, so an exception raised for one unit skips
                // all the units after it.
                foreach (var ou in deprovisionedOUs)
                {
                    // The unit is passed again as a trailing argument so that the callback
                    // receives it as parameters[0] and can store it as the input column.
                    gc.ExecuteForEachDeviceInOU(ou, FlagIfDeviceIsNotDeprovisioned, ou);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void FlagIfDeviceIsNotDeprovisioned(GoogleDevice gDevice, string[] parameters)
        {
            try
            {
                string ou = parameters[0];
                string googleStatus = gDevice.GetGoogleStatus();
                // Exact, case-sensitive comparison: a null status or any other spelling counts as
                // not deprovisioned and is flagged.
                if (googleStatus != "DEPROVISIONED")
                {
                    AddResult(ou, gDevice.GetSerialNumber(), AnalyticsType.DevicesInDeprovisionedOU_ButNotDeprovisioned);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void CreateTable()
        {
            try
            {
                var proj = _session.Projects.Get(VNProject.ProjTemplate.Devices);
                DBTable resultsTable = proj.DataStore(VNDataStore.DataStoreType.LocalDBSQLServer).GetTable(TBL_ANALYTICS_RESULTS);

                // The table is created only when absent; an existing table keeps its schema even
                // if these definitions change.
                if (!resultsTable.Exists())
                {
                    List<DBFieldDefinition> dbFieldDefinitions = new List<DBFieldDefinition>();

                    dbFieldDefinitions.Add(new DBFieldDefinition() { FieldName = FLD_INPUT_00, DataType = DataType.Text, DataSize = 255 });
                    dbFieldDefinitions.Add(new DBFieldDefinition() { FieldName = FLD_OUTPUT_00, DataType = DataType.Text, DataSize = 255 });
                    // nType holds the AnalyticsType value as a 4-byte integer.
                    dbFieldDefinitions.Add(new DBFieldDefinition() { FieldName = FLD_TYPE, DataType = DataType.Long, DataSize = 4 });
                    dbFieldDefinitions.Add(new DBFieldDefinition() { FieldName = FLD_TS, DataType = DataType.DateTime });

                    resultsTable.CreateInDB("", dbFieldDefinitions.ToArray());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Every lost asset active in the last 24 hours is flagged, with no filtering in the loop.
        /// </summary>
        public void LostDevicesWithRecentActivity()
        {
            try
            {
                ConditionExpressionCollection expr = new ConditionExpressionCollection();
                ConditionExpression statusLost = expr.AndEquals(_assetsProj.Fields.GetField(Asset.DtsFields.Status), (int)Asset.Status.Lost);

                SQLStatementBuilder builder = new SQLStatementBuilder();
                builder.AddEqualCondition(Asset.DtsFields.Status, (int)Asset.Status.Lost);

                string strCondition = " " + Asset.DtsFields.LastActiveTime.Name + " >= {0}";
                // The builder fills the {0} placeholder with a local-time cutoff exactly one day
                // back, so a run at 10:00 matches activity since 10:00 the day before.
                builder.AddCondition(strCondition, DateTime.Now.AddDays(-1));

                // IDs of assets that meet both conditions: status Lost and last active at or after
                // the cutoff.
                var assetIds = _assetsProj.Records.GetIDs(builder);

                foreach (var assetId in assetIds)
                {

                    // Rows are only ever inserted, so running the check twice writes a second row
                    // for each matching asset.
                    FlagAssetWithActivityAfterLost(assetId);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void FlagAssetWithActivityAfterLost(int assetID)
        {
            try
            {

                // No input applies to this check, so the input column is an empty string and the
                // asset ID goes into the output column.
                AddResult("", assetID.ToString(), AnalyticsType.LostDevicesWithRecentActivity);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds one insert with the two text values, the type code and the local current time,
        /// then runs it through the Devices project.
        /// </summary>
        private void AddResult(string input00, string output00, AnalyticsType type)
        {
            try
            {
                SQLStatementBuilder resultsInsert = new SQLStatementBuilder();

                resultsInsert.Start_Insert(TBL_ANALYTICS_RESULTS);
                resultsInsert.AddInsertField(FLD_INPUT_00, input00);
                resultsInsert.AddInsertField(FLD_OUTPUT_00, output00);
                resultsInsert.AddInsertField(FLD_TYPE, (int)type);
                resultsInsert.AddInsertField(FLD_TS, DateTime.Now);
                resultsInsert.FinishInsert();

                _assetsProj.ExecuteNonQuery(resultsInsert);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
