/*
 * Turns JAMF Pro computer records into census assets for the generic import process. JAMFComputers
 * parses the raw JSON list into JAMFComputer objects, and GetPageToImport hands that list to the
 * import process. For each record the process calls FillSpecificData, which sets the asset type,
 * the udid external ID, the additional fields, the primary user and the organization. The public
 * processed counter is reset in BeforeStartImport, refreshed from the process progress in
 * ValidateAdd, and read in AfterPageImport to stop the run once a page's worth of records has been
 * handled. The udid serves both as ExternalID and as the common ID used to match records.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

// JAMF' PRO
namespace RecordImporter
{
    public class JAMFComputerConverter : AssetConverter<JAMFComputer, JAMFComputers>
    {
        /// <summary>
        /// Session used by FindUser to look up user accounts by the JAMF username.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Rule whose Organization, when set with a positive ID, is written on every asset.
        /// </summary>
        private ImportRule _rule;
        /// <summary>
        /// Count of records processed so far in the current run. BeforeStartImport and ValidateAdd
        /// write it and AfterPageImport reads it, so all three must run on the same instance.
        /// </summary>
        public int processed;


        public override int PageSize
        {
            get => base.PageSize;
            set => base.PageSize = value;
        }
        public JAMFComputerConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            _session = session;
            _rule = importRule;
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

        public override bool BeforeStartImport(ImportProcess<JAMFComputer, AssetBase, JAMFComputers> importProcess)
        {
            // Resetting here keeps a count left from an earlier run on this instance from stopping
            // the new run at its first page.
            processed = 0;
            MqEventLog.LogInformation("process:"+processed);
            return true;
        }

        /// <summary>
        /// Returns true even when the source is null, and false when a step throws, so a partly
        /// filled asset is not saved.
        /// </summary>
        public override bool FillSpecificData(JAMFComputer sourceObj, AssetBase targetObject)
        {
            bool result = true;
            try
            {
                if (sourceObj != null)
                {
                    // The type is set first; a device without a model becomes a Computer.
                    SetAssetType(sourceObj, targetObject);
                    // GetCommonID returns this same udid, so the external ID and the matching key
                    // always hold the same value.
                    targetObject.ExternalID = sourceObj.udid;

                    // add additional fields
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.name);
                    // The boolean is stored as the YesNo yes or no value rather than as true or
                    // false.
                    targetObject.AdditionalData.Add(Asset.DtsFields.Managed, sourceObj.managed ? YesNo.Values.yes : YesNo.Values.no);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.model);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Name, sourceObj.name);
                    targetObject.AdditionalData.Add(Asset.DtsFields.SerialNumber, sourceObj.serial_number);
                    // A blank username skips the lookup entirely, leaving PrimaryUser and
                    // AllocatedToPerson as they were.
                    if (!string.IsNullOrEmpty(sourceObj.username))
                    {
                        SetUser(sourceObj, targetObject);
                    }
                    // SetOrganization reads _rule.Organization.ID, so this null check must stay
                    // ahead of that call.
                    if (_rule.Organization != null)
                    {
                        SetOrganization(targetObject);
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.MqDevError);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Adds the rule's organization ID only when it is above zero; an ID of 0 or below leaves
        /// the field out.
        /// </summary>
        private void SetOrganization(AssetBase targetObject)
        {
            if (_rule.Organization.ID > 0)
            {
                targetObject.AdditionalData.Add(Asset.DtsFields.Organization, _rule.Organization.ID);
            }
        }

        /// <summary>
        /// The model is matched in lower case, so "MacBook Pro" and "macbook" both become Laptop.
        /// Every other model, including unknown or missing ones, becomes Computer.
        /// </summary>
        private void SetAssetType(JAMFComputer sourceObj, AssetBase targetObject)
        {
            // The null-conditional keeps a missing model from throwing; a null string matches none
            // of the type patterns below and falls to default.
            string model =  sourceObj.model?.ToLower();
            
            // Cases are tested top to bottom and the first match wins. For example, "Mac mini"
            // lowers to "mac mini", fails the imac and macbook tests, matches "mini" and becomes
            // Computer.
            switch (model)
            {
                case string text when text.Contains("imac"):
                    targetObject.AssetType = (int)MqUtilsNET.Basic.AssetTypes.Computer;
                    break;
                case string text when text.Contains("macbook"):
                    targetObject.AssetType = (int)MqUtilsNET.Basic.AssetTypes.Laptop;
                    break;
                case string text when text.Contains("mini"):
                    targetObject.AssetType = (int)MqUtilsNET.Basic.AssetTypes.Computer;
                    break;
                default:
                    targetObject.AssetType = (int)MqUtilsNET.Basic.AssetTypes.Computer;
                    break;
            }


        }

        /// <summary>
        /// Links the asset to the account found for the JAMF username, storing its ID both as a
        /// string in PrimaryUser and as a number in AllocatedToPerson; when no account is found
        /// nothing changes.
        /// </summary>
        private void SetUser(JAMFComputer sourceObj, AssetBase targetObject)
        {
            UserAccount user = FindUser(sourceObj.username);
            if (user != null)
            {
                targetObject.PrimaryUser = user.ID.ToString();
                targetObject.AllocatedToPerson = user.ID;
            }
        }

        /// <summary>
        /// Tries the lookups in turn (external ID, logon name, email, then any key) and returns the
        /// first account found. A lookup runs only when every earlier one returned null, and an
        /// exception is logged and yields null.
        /// </summary>
        private UserAccount FindUser(string username)
        {
            UserAccount userToReturn = null;
            try
            {
                userToReturn = _session.UserAccounts.FirstWithExternalID(username);

                if (userToReturn == null)
                {
                    userToReturn = _session.UserAccounts.FirstWithLogonName(username);
                }
                if (userToReturn == null)
                {
                    userToReturn = _session.UserAccounts.FirstWithEmail(username);
                }
                if (userToReturn == null)
                {
                    userToReturn = _session.UserAccounts.FirstWithAnyKey(username);

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing User data" + ex, MqEventLog.EventLogLevel.MqDevError); 
            }

            return userToReturn;
        }

        public override bool ValidateAdd(JAMFComputer sourceObj, ImportProcess<JAMFComputer, AssetBase, JAMFComputers> importProcess)
        {
           
            // TotalProcessed is copied before each add so AfterPageImport sees the latest count;
            // with a PageSize of 100, reaching 100 processed records stops the run after that
            // page.
            processed = importProcess.Progress.TotalProcessed;
            MqEventLog.LogInformation("set processed:" + processed);
            return base.ValidateAdd(sourceObj, importProcess);
          
        }

        public override int GetExternalIDField()
        {
            return base.GetExternalIDField();
        }

        /// <summary>
        /// Returning false ends the run. That happens after the first page that brings processed to
        /// PageSize or more.
        /// </summary>
        public override bool AfterPageImport(object source, ref JAMFComputers page)
        {
            bool continueTheRun = true;
            MqEventLog.LogInformation("processed:" + processed+" pageSize"+ PageSize);
            if (processed >= PageSize)
            {
                MqEventLog.LogInformation("stop After runing all the page");
                continueTheRun = false;
            }
            return continueTheRun;
        }
        /// <summary>
        /// Same udid that FillSpecificData writes to ExternalID.
        /// </summary>
        public override string GetCommonID(JAMFComputer sourceEntity)
        {
            return sourceEntity.udid;
        }

        /**
         * the import Process needs to have control of how many records are retrieved on each page
         */
        public override bool GetPageToImport(object source, ref JAMFComputers page, ref IList<JAMFComputer> nextPageToImport)
        {
            // Copies the parsed computers into a fresh list for the import process. A null page
            // gives an empty list and true; a page whose List is null makes the foreach throw,
            // which is logged and returns false.
            bool returnValue = false;
            try
            {
                nextPageToImport = new List<JAMFComputer>();
                if (page != null)
                {
                    foreach (JAMFComputer computer in page.List)
                    {
                        nextPageToImport.Add(computer);
                    }
                }
                if (nextPageToImport != null)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
            return returnValue;
        }
    }

    /// <summary>
    /// Shape the JSON computer entries are deserialized into; Clone copies each property one to one
    /// into a JAMFComputer.
    /// </summary>
    public class JAMFComputerObject
    {
        public int id { get; set; }
        public string name { get; set; }
        public string udid { get; set; }
        public string serial_number { get; set; }
        public string mac_address { get; set; }
        public bool managed { get; set; }
        public string model { get; set; }
        public string username { get; set; }
        public string department { get; set; }
        public string building { get; set; }
        public string report_date_utc { get; set; }
        public string report_date_epoch { get; set; }

    }

    // The object returned from JAMF
    public class JAMFComputers
    {
        public List<JAMFComputer> List { get; private set; }
        public string OriginalJSONComputersList { get; private set; }
        /// <summary>
        /// Keeps the raw JSON and parses it at once. List stays null when the text is empty, when
        /// parsing fails, or when the parsed object has no computers.
        /// </summary>
        public JAMFComputers(string Computers)
        {
            OriginalJSONComputersList = Computers;
            Process(OriginalJSONComputersList);
        }

        private void Process(string computers)
        {
            try
            {
                if (!string.IsNullOrEmpty(computers))
                {
                    RootComputerList computerList = JsonConvert.DeserializeObject<RootComputerList>(computers);
                    if (computerList.computers != null)
                    {
                        List = Clone(computerList.computers);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds one new JAMFComputer per entry, in the same order, copying every field of the
        /// parsed object.
        /// </summary>
        private List<JAMFComputer> Clone(List<JAMFComputerObject> objectList)
        {
            List<JAMFComputer> toReturn = new List<JAMFComputer>();
            foreach (JAMFComputerObject res in objectList)
            {
                JAMFComputer computer = new JAMFComputer()
                {
                    id = res.id,
                    name = res.name,
                    udid = res.udid,
                    serial_number = res.serial_number,
                    managed = res.managed,
                    model = res.model,
                    username = res.username,
                    mac_address = res.mac_address,
                    department = res.department,
                    building = res.building,
                    report_date_epoch = res.report_date_epoch,
                    report_date_utc = res.report_date_utc
                };
                toReturn.Add(computer);
            }

            return toReturn;
        }

        public int id { get; set; }
        public string name { get; set; }
        public string Result { get; }
    }
  

    public class RootComputer
    {
        public List<JAMFComputers> computers { get; set; }
    }

}
