using System;
using System.Collections.Generic;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Maps one Entra registered device onto an asset record. The external ID is the device's
    /// Entra device ID, the common ID its object ID (Entra keeps no serial number). The pages are
    /// followed through their next-page links.
    /// </summary>
    public class AzureDevice : AssetConverter<Device, IGraphServiceDevicesCollectionPage>
    {
        public AzureDevice(VNProject assetProject, ImportRule rule) : base(rule.Session, rule)
        {
            _project = assetProject;
        }

        /// <summary>
        /// The account of a directory user: by external ID, else by e-mail; null when none.
        /// </summary>
        public static UserAccount FindUser(MqCensusSessionCore session, string externalID, string email)
        {
            UserAccount user = string.IsNullOrEmpty(externalID) ? null : session.UserAccounts.FirstWithExternalID(externalID);
            if (user == null && !string.IsNullOrEmpty(email))
            {
                user = session.UserAccounts.FirstWithEmail(email);
            }
            return user;
        }

        /// <summary>
        /// Copies the device's name, make, model, system and last sign-in onto the asset; it is a
        /// computer of the rule's organization.
        /// </summary>
        public override bool FillSpecificData(Device sourceObj, AssetBase targetObject)
        {
            try
            {
                targetObject.ExternalID = sourceObj.DeviceId;
                targetObject.Name = sourceObj.DisplayName;
                targetObject.AssetType = (int)Basic.AssetTypes.Computer;
                targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.DisplayName);
                targetObject.AdditionalData.Add(Asset.DtsFields.Manufacturer, sourceObj.Manufacturer);
                targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.Model);
                targetObject.AdditionalData.Add(Asset.DtsFields.Model_Description, sourceObj.OperatingSystem + " " + sourceObj.OperatingSystemVersion);
                if (sourceObj.ApproximateLastSignInDateTime.HasValue)
                {
                    targetObject.AdditionalData.Add(Asset.DtsFields.LastActiveTime, sourceObj.ApproximateLastSignInDateTime.Value.LocalDateTime);
                }
                if (ImpRuleDefinition.Organization != null && ImpRuleDefinition.Organization.ID > 0)
                {
                    targetObject.AdditionalData.Add(Asset.DtsFields.Organization, ImpRuleDefinition.Organization.ID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return true;
        }

        public override string GetCommonID(Device sourceEntity)
        {
            return sourceEntity.Id;
        }

        /// <summary>
        /// The current page is the page to import; false when it is empty.
        /// </summary>
        public override bool GetPageToImport(object source, ref IGraphServiceDevicesCollectionPage page, ref IList<Device> nextPageToImport)
        {
            nextPageToImport = page;
            return page != null && page.Count > 0;
        }

        /// <summary>
        /// Moves to the next page; false when there is none or it could not be read.
        /// </summary>
        public override bool AfterPageImport(object source, ref IGraphServiceDevicesCollectionPage page)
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
                MqEventLog.LogError(ex);
            }
            return false;
        }
    }
}
