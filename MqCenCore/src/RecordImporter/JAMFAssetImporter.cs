/*
 * Fetches computers and mobile devices from the JAMF provider and feeds each set through its own
 * ImportProcess with the matching converter. Each fetched collection is passed as both source and
 * page, so the converter takes the whole list as one page. A fetch that returns null, or a null
 * list, imports nothing, and any exception is logged without reaching the caller. The constructor
 * also reads into Entities which entity types the rule selects.
 */
namespace RecordImporter
{
    using MqCenCore;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;
    using CyneZo;

    internal partial class JAMFAssetImporter
    {
        public List<int> Entities { get; set; }
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;
        private JAMFProvider _provider;

        public JAMFAssetImporter(VNProject assetProject, ImportRule rule)
        {
            _assetProject = assetProject;
            _session = _assetProject.Session;
            _importRule = rule;
            SetList();
            _provider = new JAMFProvider(rule);
        }

        /// <summary>
        /// Turns the rule's multi-choice selection into value IDs, resolving them through the field
        /// definition from the import/export configuration project.
        /// </summary>
        private void SetList()
        {
            Field entitiesToSyncField = _session.Projects.Get(VNProject.ProjTemplate._28_Config_Import_Export).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
            MultiChoiceValues chosenEntities = _importRule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize);
            Entities = chosenEntities.ValueIDs(entitiesToSyncField);
            _importRule.Logger.LogInformation("Entities:" + Entities.Count + " found", MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
        }

        internal void ImportComputers()
        {
            _importRule.Logger.LogInformation("Started", MqEventLog.EventLogLevel.LogIfErrorOrDebugCurrent);

            try
            {
                JAMFComputers computers = _provider.GetComputers(_importRule);

                if (computers != null)
                {
                    if (computers.List != null)
                    {
                        JAMFComputerConverter converter = new JAMFComputerConverter(_session, _importRule);
                        ImportProcessParameters parameters = new ImportProcessParameters()
                        {
                            FirstLogHeader = "Computers JAMF: ",
                        };
                        ImportProcess<JAMFComputer, AssetBase, JAMFComputers> importProcess =
                            new ImportProcess<JAMFComputer, AssetBase, JAMFComputers>(_assetProject, _importRule, parameters);
                        // Null fields to save make the import create its own collection at each
                        // page end; unlike for devices, no page size is set here.
                        importProcess.Import(computers, ref computers, converter, null);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("ImportComputers Error: " + e, MqEventLog.EventLogLevel.LogIfErrorOrDebugCurrent);
            }
        }

        internal void ImportDevices()
        {
            _importRule.Logger.LogInformation("Started", MqEventLog.EventLogLevel.LogIfErrorOrDebugCurrent);

            try
            {
                JAMFDevices devices = _provider.GetDevices(_importRule);

                if (devices != null)
                {
                    if (devices.List != null)
                    {
                        JAMFAssetConverter converter = new JAMFAssetConverter(_session, _importRule);
                        ImportProcessParameters parameters = new ImportProcessParameters()
                        {
                            FirstLogHeader = "Devices JAMF: ",
                        };
                        ImportProcess<JAMFDevice, AssetBase, JAMFDevices> importProcess =
                            new ImportProcess<JAMFDevice, AssetBase, JAMFDevices>(_assetProject, _importRule, parameters);
                        // The page size equals the number of devices, so a skipped page adds the
                        // whole list to the processed total.
                        converter.PageSize = devices.List.Count;
                        importProcess.Import(devices, ref devices, converter, null);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("ImportDevices Error: " + e, MqEventLog.EventLogLevel.LogIfErrorOrDebugCurrent);
            }
        }
    }
}
