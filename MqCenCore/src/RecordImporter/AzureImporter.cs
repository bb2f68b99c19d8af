/*
 * Pulls data from Microsoft Azure into the census session according to Azure asset import rules,
 * and holds static helpers that turn Graph objects into asset data. SyncAll reloads the enabled
 * rules and keeps those due to run. For each one it replaces the shared connector and
 * assetImporter fields, then RunSelected dispatches on the rule's entities-to-synchronize list to
 * user, computer or Entra device import. User import builds a Graph client from the current
 * connector, finds each mapped Azure group by display name and hands it to a group importer, then
 * updates groups and finalizes the rule. RunSelected and ImportUsers therefore depend on connector
 * and assetImporter having been set first.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CyneZo;

namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation() { }
    }

    public partial class AzureImporter
    {
        /// <summary>
        /// Azure asset import rules loaded once in the constructor; Sync and GetImportList use this
        /// list, while SyncAll loads its own fresh list on every call.
        /// </summary>
        private readonly List<ImportRule> _importRules;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Set by SyncAll for each rule in turn; ImportUsers, SyncGroupUsers and RunSelected read
        /// whichever rule's connector was set last.
        /// </summary>
        public AzureConnector connector;
        public AzureAssetImporter assetImporter;

        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
            // Enables TLS 1.0, 1.1 and 1.2 process-wide for ServicePointManager connections,
            // before any Azure call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _importRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.MicrosoftAzure, session);
            _assetProject = session.Projects.Get(VNProject.ProjTemplate.HITAsset);
        }

        public enum Services
        {
            Azure,
            Intune
        }

        public List<ImportRule> GetImportList()
        {
            return _importRules;
        }

        /// <summary>
        /// Deserializes the extension value as a flat JSON object of string to string and adds each
        /// non-null value to the asset's additional data under the Notes field; any exception is
        /// logged at minimal level and stops further adds.
        /// </summary>
        public static void ParseExtensionAttributes(AssetBase assetToImport, KeyValuePair<string, object> extensions)
        {
            try
            {
                Dictionary<string, string> attributes = JsonConvert.DeserializeObject<Dictionary<string,string>>(extensions.Value.ToString());
                
                foreach (KeyValuePair<string, string> pair in attributes)
                {
                    if (pair.Value != null)
                    {
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Notes, pair.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Minimal);
            }
        }

        /// <summary>
        /// Builds a flat text dump of every property TypeDescriptor exposes, as name=value; pairs
        /// with null values left empty, e.g. an object with Id "7" and a null Name gives
        /// "Id=7;Name=;". An exception is logged at debug level and an empty string is returned.
        /// </summary>
        public static string PrintGraphData(object assetSrc)
        {
            string str = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(assetSrc))
                {
                    string propName = "";
                    if (prop.Name != null) { propName = prop.Name; }
                    var val = prop.GetValue(assetSrc);
                    string propVal = propName + "=";
                    propVal += val != null ? val.ToString() : "";
                    sb.Append(propVal);
                    sb.Append(";");
                }
                str = sb.ToString();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
            }
            return str;
        }

        /// <summary>
        /// Resolves the asset's primary user to an account and assigns it; returns false only when
        /// an exception is caught here, so finding no matching account still returns true and
        /// leaves the asset unassigned.
        /// </summary>
        public static bool ProcessUsers(Asset asset, MqCensusSessionCore session)
        {
            bool ok = true;
            UserAccount account = null;
            UserAccountCollection accounts = new UserAccountCollection(session);
            try
            {
                account = GetAccount(asset.PrimaryUser, accounts);
                if (account != null)
                {
                    asset.Assign(account);
                }
            }
            catch (Exception ex)
            {
                ok = false;
                MqEventLog.LogError(ex);
            }
            return ok;
        }

        /// <summary>
        /// Tries the user string as external ID, then email, then logon name, then any key,
        /// stopping at the first hit; an exception is logged and null is returned, since each later
        /// lookup only runs while nothing was found.
        /// </summary>
        private static UserAccount GetAccount(string user, UserAccountCollection uac)
        {
            UserAccount account = null;
            try
            {
                account = uac.FirstWithExternalID(user);
                if (account == null)
                    account = uac.FirstWithEmail(user);
                if (account == null)
                    account = uac.FirstWithLogonName(user);
                if (account == null)
                    account = uac.FirstWithAnyKey(user);                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return account;
        }

        private void ImportSoftware(ImportRule importRule)
        {
        }

        public void ImportUsers(ImportRule rule)
        {
            try
            {
                // Blanks the rule record's log field so the entries committed during this run
                // start from empty.
                rule.InitializeImport(false);
                Field fldLog = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationAssets).Fields.GetField(ConfigurationItem.DtsFields.Log);
                rule.DtsRecord.UpdateField(fldLog.ID, string.Empty);
                UserImportRule userRule = new UserImportRule(_session, rule);
                rule.Logger.LogInformation("Staring User Import.", MqEventLog.EventLogLevel.Warning);
                rule.CommitLog(1, null);
                // The secret key is logged only as asterisks, or as empty when none is set.
                rule.Logger.LogInformation("Creating provider with: \nClient:" + rule.ClientID + " \nSecret key:" + (string.IsNullOrEmpty(rule.SecretKey) ? "" : "********") + " \n serviceURL:" + rule.ServiceURL + " \ntennantiD" + rule.TenantID, MqEventLog.EventLogLevel.Debug);
                GraphServiceClient graphclient = null;
                // Relies on connector having been set for this rule, as SyncAll does before
                // calling RunSelected.
                graphclient = connector.GetGraphClient();
                try
                {
                    // Groups are synced only when the rule has a mapped-group list and the client
                    // was created; otherwise the error is logged and the run still goes on to
                    // group update and finalize.
                    if (userRule != null && rule.MappedGroups.List != null && graphclient != null)
                    {
                        foreach (MappedEntity item in rule.MappedGroups.List)
                        {
                            SyncGroupUsers(item, userRule, graphclient);
                        }
                    }
                    else
                        MqEventLog.LogError("Error on creating Graph Client", MqEventLog.EventLogLevel.Debug);

                }
                catch (Exception ex)
                {
                    // A failure while syncing groups is logged but does not skip UpdateGroups or
                    // FinalizeImport below.
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
                }
                userRule.UpdateGroups(userRule.ImpRuleDefinition);
                rule.FinalizeImport(1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetAzureUsers: " + ex);
            }
        }

        /// <summary>
        /// Walks the rules loaded at construction and, for each enabled rule whose schedule says it
        /// is due, triggers one Web API sync and marks the schedule as run; a rule without a
        /// scheduled task is skipped.
        /// </summary>
        public void Sync()
        {
            foreach (ImportRule r in _importRules)
            {
                if (r.Enabled)
                {
                    ScheduledTask sched = r.GetScheduledTask();
                    if (sched != null && sched.IsTimeToRun())
                    {
                        VIZORWebAPIClient api = new VIZORWebAPIClient(_session);
                        api.syncMS();
                        sched.FinishRun();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the due rules have run, false when the run fails.
        /// </summary>
        public bool SyncAll()
        {
            bool ok = false;
            try
            {
                List<ImportRule> allRules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.MicrosoftAzure, _session);
                if (allRules != null)
                {
                    // Keeps only rules due now; an enabled rule that is not yet due waits for a
                    // later call.
                    allRules = allRules.Where(r => r.IsTimeToRun()).ToList();
                    MqEventLog.LogInformation("MSGraphImporter.SyncAll." + allRules.Count);
                    if (allRules.Count > 0)
                    {
                        MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + allRules.Count + " rules from Azure", MqEventLog.EventLogLevel.Debug);
                        Field entitiesField = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationAssets).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                        foreach (ImportRule r in allRules)
                        {
                            // Reads the rule's multi-choice entities field as choice IDs, which
                            // RunSelected compares against the user, computer and Entra device
                            // entity IDs.
                            List<int> entities = r.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(entitiesField);
                            r.Logger.Clear();
                            r.Logger.LogInformation("Entities:" + entities.Count + " found", MqEventLog.EventLogLevel.Debug);
                            // Replacing the shared fields here is what binds RunSelected, and
                            // everything it calls, to the current rule.
                            connector = new AzureConnector(r);
                            assetImporter = new AzureAssetImporter(r);
                            RunSelected(entities);
                            r.Logger.LogInformation("Ran:" + entities.ToString(), MqEventLog.EventLogLevel.Debug);
                        }
                    }
                    else
                        MqEventLog.LogWarning("SyncAll: there are no import rules to execute", MqEventLog.EventLogLevel.Debug);
                }
                // Reached too when the loaded list is null or holds no due rule.
                ok = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("SynAll: " + ex, MqEventLog.EventLogLevel.Debug);
            }
            return ok;
        }
        /// <summary>
        /// Runs the selected imports in a fixed order, users, then computers, then Entra devices;
        /// IDs other than these three are ignored and an empty list runs nothing.
        /// </summary>
        public void RunSelected(List<int> entities)
        {
            if (entities.Contains(ConfigurationItem.DtsEntities.User.ID))
            {
                // Users are imported under the rule held by the asset importer, which SyncAll
                // built from the same rule as the connector.
                ImportUsers(assetImporter._importRule);
            }
            if (entities.Contains(ConfigurationItem.DtsEntities.Computer.ID))
            {
                assetImporter.ImportDevices(connector);
            }
            if (entities.Contains(ConfigurationItem.DtsEntities.EntraDevice.ID))
            {
                assetImporter.ImportEntraDevices(connector);
            }

        }
        /// <summary>
        /// Finds the Azure group whose display name equals the mapped external name, doubling
        /// single quotes for the OData filter, so Sales'Team is sent as 'Sales''Team'; a null name
        /// searches for an empty name.
        /// </summary>
        private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {
            try
            {                
                userImpRule.ImpRuleDefinition.Logger.LogInformation("Synchronizing with Azure group: " + mappedUserGroup.ExternalName, MqEventLog.EventLogLevel.Debug);

                // Get umbrella group
                Task<IGraphServiceGroupsCollectionPage> graphGroupsTask = graphSvcClient.Groups.Request()
                    .Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? "").Replace("'", "''") + "'")
                    .GetAsync(new System.Threading.CancellationToken());
                Connector.WaitForTask(graphGroupsTask);
                // When the query does not complete successfully, or returns no group, nothing is
                // imported and nothing further is logged.
                if (graphGroupsTask.Status == TaskStatus.RanToCompletion)
                {
                    IGraphServiceGroupsCollectionPage graphGroups = graphGroupsTask.Result;
                    AzureGroupImporter groupImporter = new AzureGroupImporter(userImpRule, _session, graphSvcClient, connector);
                    if (graphGroups.Count > 0)
                    {
                        // Only the first match is used when several groups share the display name;
                        // its users go into the internal group named by the mapping.
                        Group umbrellaGroup = graphGroups[0];
                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting getting Users from group " + umbrellaGroup.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.Minimal);
                        // Any status other than completed is reported as a timeout.
                        if (groupImporter.ImportUsers(umbrellaGroup, mappedUserGroup.InternalName).Status == TaskStatus.RanToCompletion)
                        {
                            userImpRule.ImpRuleDefinition.Logger.LogInformation("Finished getting Users from group " + umbrellaGroup.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.Minimal);
                        }
                        else
                        {
                            MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + umbrellaGroup.DisplayName);
                        }
                    }
                }                
            }
            catch (Exception ex) { MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Minimal); }
        }
    }
}
