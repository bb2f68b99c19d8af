/*
 * Imports devices from Microsoft Graph into the asset project: managed Intune devices in one
 * method and Entra directory devices in the other. Each method asks the AzureConnector for a
 * device collection page, pairs it with a source-specific converter (AzureIntuneDevice or
 * AzureDevice), and runs a generic ImportProcess typed on the Graph device type, AssetBase and the
 * page type. Both methods use the asset project, session and rule that the constructor sets.
 * Exceptions are logged and not rethrown.
 */
using MqUtilsNET;
using System;
using System.Linq;
using CyneZo;
using MqCenCore;
using RestSharp;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Microsoft.Graph;
using ExcelDataReader;
using Group = Google.Apis.Admin.Directory.directory_v1.Data.Group;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;

namespace RecordImporter
{
    /// <summary>
    /// Used in Azure for getting asset data
    /// </summary>
    public partial class AzureAssetImporter
    {
        #region Variables

        /// <summary>
        /// Shared by both imports; each converter and ImportProcess receives this rule, and its
        /// logger records progress.
        /// </summary>
        public readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;
        #endregion // Variables


        /// <summary>
        /// AzureAssetImporter contructor
        /// </summary>
        /// <param name="importRule">The import rule</param>
        /// 
        public AzureAssetImporter(ImportRule importRule)
        {

            // Resolves the asset project from the Asset template through the rule's session.
            _assetProject = importRule.Session.Projects
                .Get(VNProject.ProjTemplate.Asset);
            _session = importRule.Session;
            _importRule = importRule;
            // Calls Logger.Clear on a new ImportRule built from the same session, before either
            // import logs anything.
            new ImportRule(_session).Logger.Clear();
        }
        public void ImportDevices(AzureConnector connector)
        {

            // Reset first so the Forbidden check below only sees an exception raised during this
            // import.
            connector.Exception = null;
            _importRule.Logger.LogInformation(
                "MSGraphImporter.GetIntuneDevices Started", MqEventLog.EventLogLevel.Errors);

            try
            {
                IDeviceManagementManagedDevicesCollectionPage intuneDevices = connector.GetIntuneRequest();
                // If the connector returns no collection, nothing is imported, but the connector
                // exception is still checked.
                if (intuneDevices != null)
                {
                    AzureIntuneDevice intuneDevice = new AzureIntuneDevice(_assetProject, _importRule, connector);
                    ImportProcessParameters importProcessParameters = new ImportProcessParameters
                    {
                        LogNumber = 2,
                        FirstLogHeader = " Intune devices"
                    };
                    ImportProcess<ManagedDevice, AssetBase, IDeviceManagementManagedDevicesCollectionPage> importProcess
                        = new ImportProcess<ManagedDevice, AssetBase, IDeviceManagementManagedDevicesCollectionPage>(this._assetProject, this._importRule,
                        importProcessParameters);
                    // The same collection is given as the source and as the ref page argument that
                    // the converter's page methods take.
                    importProcess.Import(intuneDevices, ref intuneDevices, intuneDevice, null);
                }
                if (connector.Exception != null)
                {
                    // A "Forbidden" inner message is logged only as a permissions warning, and the
                    // method returns normally.
                    if (connector.Exception.InnerException.Message.Contains("Forbidden"))
                    {
                        MqEventLog.LogError($"Not Enough Permissions For intune.", MqEventLog.EventLogLevel.Warnings);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(message: "ImportDevices Error: " + ex, evLogLevel: MqEventLog.EventLogLevel.Errors);
            }
        }
        /// <summary>
        /// Same pattern as ImportDevices for Entra devices, with a different converter and log
        /// header and no permission check on the connector.
        /// </summary>
        public void ImportEntraDevices(AzureConnector connector)
        {
            try
            {
                //For adding Devices in Entra
                IGraphServiceDevicesCollectionPage entraDevicesCollection = connector.GetDevicesRequest();

                if (entraDevicesCollection != null)
                {
                    AzureDevice azureDevice = new AzureDevice(_assetProject, _importRule);
                    ImportProcessParameters importProcessParameters = new ImportProcessParameters
                    {
                        LogNumber = 2,
                        FirstLogHeader = "Devices Azure: "
                    };

                    ImportProcess<Microsoft.Graph.Device,
                        AssetBase,
                        IGraphServiceDevicesCollectionPage> importProcess
                        = new ImportProcess<Microsoft.Graph.Device,
                        AssetBase,
                        IGraphServiceDevicesCollectionPage>(this._assetProject, this._importRule,
                        importProcessParameters);
                    importProcess.Import(entraDevicesCollection, ref entraDevicesCollection, azureDevice, null);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, evLogLevel: MqEventLog.EventLogLevel.Errors);
            }
        }
    }
}
