/*
 * Turns the Chrome OS devices of Google's directory into laptop assets, one page at a time.
 * BeforeStartImport loads query 100 of the asset project, which ValidateAdd later uses to decide
 * whether an existing asset may be updated. GetPageToImport hands the import the devices of the
 * page fetched last. AfterPageImport then puts the page token on the same list request and runs it
 * through GoogleConnector.ExecuteRequest to get the next page. FillSpecificData copies each
 * accepted device onto its asset, adding a missing organizational unit to the field's choices on
 * the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Turns the Chrome OS devices of Google's directory, page by page, into assets (laptops). A
    /// device is its asset's external ID (deviceId) and is matched by serial number.
    /// </summary>
    public class GoogleAssetConverter : AssetConverter<ChromeOsDevice, ChromeOsDevices>
    {
        /// <summary>
        /// Devices that last synced before this time are skipped; DateTime.MinValue or
        /// DateTime.MaxValue turns the check off.
        /// </summary>
        private readonly DateTime _importFromTS;
        private VNQuery _syncFromGoogle;

        public GoogleAssetConverter(VNProject assetProject, ImportRule importRule, DateTime importFromTS) : base(assetProject.Session, importRule)
        {
            _project = assetProject;
            _importFromTS = importFromTS;
            PageSize = 100;
        }

        public override bool BeforeStartImport(ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            // Loaded here rather than in the constructor, so each run reads the query as it
            // stands. If Get gives null, ValidateAdd skips the query check and lets every device
            // through.
            _syncFromGoogle = _project.Queries.Get(100);
            return base.BeforeStartImport(importProcess);
        }

        /// <summary>
        /// Hands out the page fetched last: the first page, then each page AfterPageImport got.
        /// </summary>
        public override bool GetPageToImport(object listRequest, ref ChromeOsDevices page, ref IList<ChromeOsDevice> nextPageToImport)
        {
            // A null page or a page with no device list gives null here, so the method returns
            // false.
            nextPageToImport = page?.Chromeosdevices;
            return nextPageToImport != null && nextPageToImport.Count > 0;
        }

        /// <summary>
        /// Fetches the next page through the request's page token; false when there is none.
        /// </summary>
        public override bool AfterPageImport(object listRequest, ref ChromeOsDevices page)
        {
            ChromeosdevicesResource.ListRequest request = (ChromeosdevicesResource.ListRequest)listRequest;
            // An empty token marks the last page and stops the run without another request.
            if (page == null || String.IsNullOrEmpty(page.NextPageToken))
                return false;
            // The same request object is reused for every page, so this token stays on it for the
            // next call.
            request.PageToken = page.NextPageToken;
            page = GoogleConnector.ExecuteRequest(request, ImpRuleDefinition, out bool doNotTryAgain);
            // A page that comes back while doNotTryAgain is set still ends the run.
            return page != null && !doNotTryAgain;
        }

        public override string GetCommonID(ChromeOsDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }

        /// <summary>
        /// A device whose asset exists is synchronized only when the asset is in the query
        /// "System: Sync From Google" (a query with no conditions takes all), and only when it
        /// synced with Google since the import's start time.
        /// </summary>
        public override bool ValidateAdd(ChromeOsDevice sourceObj, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            // Both sides are compared in UTC. A device with no last-sync value always passes this
            // check.
            if (sourceObj.LastSyncDateTimeOffset.HasValue && _importFromTS > DateTime.MinValue && _importFromTS < DateTime.MaxValue
                && sourceObj.LastSyncDateTimeOffset.Value.UtcDateTime < _importFromTS.ToUniversalTime())
                return false;
            DtsRecord existing = null;
            // The query only filters when it has conditions, and only for a device whose serial
            // number already has an asset. New devices are always added.
            if (_syncFromGoogle != null && _syncFromGoogle.ConditionExpressions.Count > 0
                && _project.Records.Exists(_project.Fields.GetField(Asset.DtsFields.SerialNumber), sourceObj.SerialNumber, ref existing)
                && !existing.InQuery(_syncFromGoogle))
            {
                ImpRuleDefinition.Logger.LogInformation("Skipping the device " + sourceObj.SerialNumber + ": its asset is not in the query 'System: Sync From Google'.", MqEventLog.EventLogLevel.Debug);
                return false;
            }
            return true;
        }

        public override bool FillSpecificData(ChromeOsDevice sourceObj, AssetBase targetObject)
        {
            try
            {
                targetObject.ExternalID = sourceObj.DeviceId ?? "";
                targetObject.SerialNumber = sourceObj.SerialNumber ?? "";
                targetObject.AssetTag = sourceObj.AnnotatedAssetId ?? "";
                // The asset tag is preferred as the name. With an empty tag and serial "X1", the
                // name is "X1".
                targetObject.Name = String.IsNullOrEmpty(targetObject.AssetTag) ? targetObject.SerialNumber : targetObject.AssetTag;
                targetObject.PrimaryUser = sourceObj.AnnotatedUser ?? "";
                targetObject.AssetType = (int)Basic.AssetTypes.Laptop;
                FieldValueCollection data = targetObject.AdditionalData;
                data.Add(Asset.DtsFields.ExternalID, targetObject.ExternalID);
                data.Add(Asset.DtsFields.SerialNumber, targetObject.SerialNumber);
                data.Add(Asset.DtsFields.AssetTag, targetObject.AssetTag);
                data.Add(Asset.DtsFields.Name, targetObject.Name);
                data.Add(Asset.DtsFields.Primary_User, targetObject.PrimaryUser);
                data.Add(Asset.DtsFields.Model, sourceObj.Model ?? "");
                data.Add(Asset.DtsFields.MAC_Address, sourceObj.MacAddress ?? "");
                data.Add(Asset.DtsFields.Notes, sourceObj.Notes ?? "");
                // Only the exact, case-sensitive status "ACTIVE" counts as managed; every other
                // status gives 0.
                data.Add(Asset.DtsFields.Managed, sourceObj.Status == "ACTIVE" ? 1 : 0);
                // Only the first entry of RecentUsers is used.
                if (sourceObj.RecentUsers != null && sourceObj.RecentUsers.Count > 0)
                    data.Add(Asset.DtsFields.Top_Console_User, sourceObj.RecentUsers[0].Email ?? "");
                if (sourceObj.LastSyncDateTimeOffset.HasValue)
                    data.Add(Asset.DtsFields.LastActiveTime, sourceObj.LastSyncDateTimeOffset.Value.LocalDateTime);
                if (!String.IsNullOrEmpty(sourceObj.OrgUnitPath))
                {
                    Field ou = _project.Fields.GetField(Asset.DtsFields.Organizational_Unit);
                    // The path is added to the field's stored choices before it is used, so the
                    // value written below is always one of the choices.
                    if (!ou.ChoiceValues.ValueExists(sourceObj.OrgUnitPath))
                        ou.ChoiceValues.AddChoiceToDB(sourceObj.OrgUnitPath);
                    data.Add(Asset.DtsFields.Organizational_Unit, sourceObj.OrgUnitPath);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return true;
        }
    }

    public partial class GoogleAssetImporter
    {
        private VNProject _assetProject;
    }

    public partial class GoogleUserImporter
    {
        private VNProject _usersProject;
    }

    public partial class ImportProcess<S, T, U>
    {
        /// <summary>
        /// Imports from the first page on, with no fields to save in the rule.
        /// </summary>
        public void Import(object source, ref U page, IExternalEntityConverter<S, T, U> converter)
        {
            Import(source, ref page, converter, null);
        }
    }
}
