/*
 * Maps JAMF mobile devices onto asset records for the generic import process. GetPageToImport
 * hands the whole device list over as one page, and AfterPageImport always returns false, so an
 * import through this converter processes at most one page. Each device's udid serves as both the
 * record's external ID and the common ID used for progress and continuation. FillSpecificData
 * copies device properties into asset fields and resolves the device's username to a user account.
 */
namespace RecordImporter
{
    using MqCenCore;
    using System;
    using System.Collections.Generic;
    using CyneZo;

    public class JAMFAssetConverter : AssetConverter<JAMFDevice, JAMFDevices>
    {
        private MqCensusSessionCore _session;

        /// <summary>
        /// Gets or sets the page size.
        /// </summary>
        /// <value>
        /// The page size.
        /// </value>
        public override int PageSize
        {
            get { return base.PageSize; }
            set { base.PageSize = value; }
        }

        public JAMFAssetConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            _session = session;
            // _project is set to the census asset project, and FillSpecificData reads its default
            // values from it.
            _project = session.Projects.Get(VNProject.ProjTemplate._15_Census_Assets);
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Always accepts, so the import starts with whatever page size the caller set.
        /// </summary>
        public override bool BeforeStartImport(ImportProcess<JAMFDevice, AssetBase,
            JAMFDevices> importProcess)
        {
            return true;
        }

        /// <summary>
        /// Copies device properties into AdditionalData keyed by asset field, and uses the device
        /// name as the asset tag as well. The primary user is set only when a username is present.
        /// The result is true on every path, including a null source or a logged exception.
        /// </summary>
        public override bool FillSpecificData(JAMFDevice sourceObj, AssetBase targetObject)
        {
            bool retVal = true;
            try { 
                if (sourceObj != null)
                {
                    ImpRuleDefinition.GetDefaultValues(_project);
                    targetObject.ExternalID = sourceObj.udid;
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.device_name);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Managed, sourceObj.managed);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.model);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Name, sourceObj.name);
                    targetObject.AdditionalData.Add(Asset.DtsFields.SerialNumber, sourceObj.serial_number);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Phone_Number, sourceObj.phone_number);
                    targetObject.AdditionalData.Add(Asset.DtsFields.MAC_Address, sourceObj.wifi_mac_address);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Model_Description, sourceObj.modelDisplay);
                    targetObject.AssetTag = sourceObj.device_name;

                    if (!string.IsNullOrEmpty(sourceObj.username))
                    {
                        SetUser(sourceObj, targetObject);
                    }

                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
            }
            return retVal;
        }

        private void SetUser(JAMFDevice sourceObj, AssetBase targetObject)
        {
            UserAccount user = FindUser(sourceObj.username);
            if (user != null)
            {
                // The account's ID is stored as text.
                targetObject.PrimaryUser = user.ID.ToString();
            }
        }

        /// <summary>
        /// Tries the username as external ID, then as email, then as any key, and keeps the first
        /// match. A failed lookup is logged and gives null, which leaves the primary user unset.
        /// </summary>
        private UserAccount FindUser(string username)
        {
            UserAccount retVal = null;
            try
            {
                retVal = _session.UserAccounts.FirstWithExternalID(username);

                if (retVal == null)
                {
                    retVal = _session.UserAccounts.FirstWithEmail(username);
                }

                if (retVal == null)
                {
                    retVal = _session.UserAccounts.FirstWithAnyKey(username);
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError("Error on bringing User data" + ex, MqUtilsNET.MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
            }

            return retVal;
        }

        public override bool ValidateAdd(JAMFDevice sourceObj, ImportProcess<JAMFDevice, AssetBase,
            JAMFDevices> importProcess)
        {
            return base.ValidateAdd(sourceObj, importProcess);
        }

        public override int GetExternalIDField()
        {
            return base.GetExternalIDField();
        }

        /// <summary>
        /// False tells the import process there are no more pages after the first.
        /// </summary>
        public override bool AfterPageImport(object source, ref JAMFDevices page)
        {
            return false;
        }

        /// <summary>
        /// This is the same udid used as the external ID, so resume points and record lookups share
        /// one key.
        /// </summary>
        public override string GetCommonID(JAMFDevice sourceEntity)
        {
            return sourceEntity.udid;
        }

        /// <summary>
        /// Copies the device list into a new list. It returns true unless an exception is thrown,
        /// and gives an empty page when page is null.
        /// </summary>
        public override bool GetPageToImport(object source, ref JAMFDevices page, ref IList<JAMFDevice> nextPageToImport)
        {
            bool retVal = false;
            try
            {
                nextPageToImport = new List<JAMFDevice>();       
                if (page != null)
                {
                    foreach (JAMFDevice jamfDevice in page.List)
                    {
                        nextPageToImport.Add(jamfDevice);
                    }
                }

                if (nextPageToImport != null)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.LogIfErrorOrDebugCurrent);
            }
            return retVal;
        }

    }
}
