/*
 * Runs the scheduled JAMF asset imports. SyncAll loads the asset project and every JAMF asset
 * import rule, and unless force is set it keeps only the rules due to run. It hands each enabled
 * rule to RunEntitiesforeachRule, which builds a JAMFAssetImporter and runs each entity code that
 * importer lists. Entity code 1 imports computers and 10 imports devices; any other code is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using MqCenCore;
using RecordImporter;

namespace RecordImporter
{
    public partial class JAMFImporter
    {
        public static int Max_Waiting = 7200000;
        private readonly MqCensusSessionCore _session;
        public int MAX_RESULTS_PER_QUERY_PAGE = 10000;
       
        public JAMFImporter(MqCensusSessionCore session)
        {
            _session = session;
        }
        public bool IsEnabled { get; set; }
       
       
        public bool SyncAll(bool force = false)
        {
            bool runAll = false;
            // One try covers the whole loop, so an exception in one rule is logged and the rules
            // after it are not run this time.
            try
            {
                MqEventLog.LogInformation("Started");
                
                // Stored in _assetProject, which RunEntitiesforeachRule passes to every
                // JAMFAssetImporter, so it must be set before the loop.
                _assetProject = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.JAMF, _session);
                // With force set, every loaded rule is kept regardless of its schedule.
                if (!force)
                {
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                }
                if (rules.Count > 0 && rules != null)
                {
                    MqEventLog.LogInformation("JAMFImporter.Sync. Will import " + rules.Count +" rules from JAMF");
                    foreach (ImportRule rule in rules)
                    {
                        if (rule.Enabled && rule!=null)
                        {
                            RunEntitiesforeachRule(rule);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError("there are no import rules to execute");
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError("JAMFIMporterSyncAll: " + ex);
            }            
            return runAll;
        }
        /// <summary>
        /// it will run  the entities to import in each rule
        /// </summary>
        /// <param name="rule"></param>
        private void RunEntitiesforeachRule(ImportRule rule)
        {
            JAMFAssetImporter assetImporter = new JAMFAssetImporter(_assetProject,rule);
            if (assetImporter.Entities != null)
            {
                foreach (int entity in assetImporter.Entities)
                {
                    RunEntity(assetImporter, entity);
                }
            }
        }
        /// <summary>
        /// it will run the entity that is for the rule to import
        /// </summary>
        /// <param name="assetImporter"></param>
        /// <param name="entity"></param>
        private void RunEntity(JAMFAssetImporter assetImporter, int entity)
        {

            switch (entity)
            {
                case 1:
                    assetImporter.ImportComputers();
                    break;
                case 10:
                    assetImporter.ImportDevices();
                    break; 

            }
        }
    }
}
