using System;
using System.Collections.Generic;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Maps one Intune managed device onto an asset record. The external ID is the device's Intune
    /// ID, the common ID its serial number; the primary user is the imported account of the
    /// device's Entra user. The pages are followed through their next-page links.
    /// </summary>
    public class AzureIntuneDevice : AssetConverter<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>
    {
        private readonly MqCensusSessionCore _session;
        private readonly AzureConnector _connector;

        public AzureIntuneDevice(VNProject assetProject, ImportRule rule, AzureConnector connector) : base(rule.Session, rule)
        {
            _session = rule.Session;
            _project = assetProject;
            _connector = connector;
        }

        /// <summary>
        /// Copies the device's name, serial number, make, model, addresses and last sync onto the
        /// asset; it is a computer of the rule's organization.
        /// </summary>
        public override bool FillSpecificData(ManagedDevice sourceObj, AssetBase targetObject)
        {
            try
            {
                targetObject.ExternalID = sourceObj.Id;
                targetObject.Name = sourceObj.DeviceName;
                targetObject.SerialNumber = sourceObj.SerialNumber;
                targetObject.AssetType = (int)Basic.AssetTypes.Computer;
                targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.DeviceName);
                targetObject.AdditionalData.Add(Asset.DtsFields.Manufacturer, sourceObj.Manufacturer);
                targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.Model);
                targetObject.AdditionalData.Add(Asset.DtsFields.Model_Description, sourceObj.OperatingSystem + " " + sourceObj.OsVersion);
                targetObject.AdditionalData.Add(Asset.DtsFields.MAC_Address, string.IsNullOrEmpty(sourceObj.WiFiMacAddress) ? sourceObj.EthernetMacAddress : sourceObj.WiFiMacAddress);
                targetObject.AdditionalData.Add(Asset.DtsFields.Phone_Number, sourceObj.PhoneNumber);
                targetObject.AdditionalData.Add(Asset.DtsFields.Managed, YesNo.Values.yes);
                if (sourceObj.LastSyncDateTime.HasValue)
                {
                    targetObject.AdditionalData.Add(Asset.DtsFields.LastActiveTime, sourceObj.LastSyncDateTime.Value.LocalDateTime);
                }
                if (ImpRuleDefinition.Organization != null && ImpRuleDefinition.Organization.ID > 0)
                {
                    targetObject.AdditionalData.Add(Asset.DtsFields.Organization, ImpRuleDefinition.Organization.ID);
                }
                UserAccount user = AzureDevice.FindUser(_session, sourceObj.UserId, sourceObj.EmailAddress ?? sourceObj.UserPrincipalName);
                if (user != null)
                {
                    targetObject.PrimaryUser = user.ID.ToString();
                    targetObject.AllocatedToPerson = user.ID;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return true;
        }

        public override string GetCommonID(ManagedDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }

        /// <summary>
        /// The current page is the page to import; false when it is empty.
        /// </summary>
        public override bool GetPageToImport(object source, ref IDeviceManagementManagedDevicesCollectionPage page, ref IList<ManagedDevice> nextPageToImport)
        {
            nextPageToImport = page;
            return page != null && page.Count > 0;
        }

        /// <summary>
        /// Moves to the next page; false when there is none or it could not be read.
        /// </summary>
        public override bool AfterPageImport(object source, ref IDeviceManagementManagedDevicesCollectionPage page)
        {
            try
            {
                if (page?.NextPageRequest != null)
                {
                    page = page.NextPageRequest.GetAsync().GetAwaiter().GetResult();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _connector.Exception = ex;
                MqEventLog.LogError(ex);
            }
            return false;
        }
    }
}
