/*
 * Syncs Chrome OS devices from the Google Directory API into the asset project opened in the
 * constructor. Import routes to a one-device query when ImportItemOnly is set, otherwise walks the
 * OUs of Source_Filter_1 or its override, scanning each either in one query with children or OU by
 * OU. Every import path ends in Import_ChromebooksFromOneOU, which hands the first result page to
 * ImportProcess with a GoogleAssetConverter. ReconcileAndAddIfMissing pages through active
 * devices, matches them to records by serial number, can repair link fields, and sends each
 * missing serial back through Import. All methods share the import rule, its logger and the
 * directory service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using MqUtilsNET;
using MqCenCore;
using GoogleConstants = Google.Apis.Admin.Directory.directory_v1;
using GoogleData = Google.Apis.Admin.Directory.directory_v1.Data;
using Logger = MqUtilsNET.MqEventLog;
using static MqCenCore.VNProject;

namespace RecordImporter
{
    //***********************************************************************************
    //***********************************************************************************
    //***********************************************************************************
    public partial class GoogleAssetImporter
    {
        /// <summary>
        /// Marker looked for in Source_Filter_2; when that filter contains it, ScanAllOUsInOneQuery
        /// runs a single Google query instead of crawling OUs.
        /// </summary>
        public const string QRY_SN = "id:";
        /// <summary>
        /// Switches for the reconciliation scan: LinkAssetWithGoogle lets a mismatched integration
        /// source, source type or external ID trigger relinking; ReconcileExistingAssets asks for
        /// the FULL projection and compares each found record; ReportDetails logs verified serials
        /// and clean matches.
        /// </summary>
        public class ReconciliationParams
        {
            public bool LinkAssetWithGoogle { get; set; }
            public bool ReconcileExistingAssets { get; set; }
            public bool ReportDetails { get; set; }
        }
        //------------------------------------------------------------------
        public const string IMPORT_FOLDER_CHROMEBOOKS = "ChromeOsDevices";
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        //------------------------------------------------------------------
        private MqCensusSessionCore _session;
        //------------------------------------------------------------------
        private Google.Apis.Admin.Directory.directory_v1.DirectoryService _directoryService = null;
        private ImportRule _importRule = null; 
        //------------------------------------------------------------------
        public GoogleAssetImporter(Google.Apis.Admin.Directory.directory_v1.DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule) 
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
            // Opened once here; every import and reconciliation method below reads and writes this
            // project.
            _assetProject = _session.OpenProject(ProjTemplate.VIZOR_ASSETS);
        }
        public void Import(ImportProcessParameters parameters)
        {
            // Exceptions are logged and swallowed, so a caller such as the per-serial loop in
            // Import(List) goes on with the next item.
            try
            {
                //---------------------------------
                Import_Chromebooks(parameters);
                //---------------------------------
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }

        }
        private void Import_Chromebooks(ImportProcessParameters parameters)
        {
            try
            {
                // Log number passed to CommitLog for this run; the reconciliation path uses the
                // same number as a literal 2. With no directory service the method returns without
                // importing anything.
                parameters.LogNumber = 2; //Google
                //--------------------------------------------------------
                if (_directoryService != null)
                {
                    //reset the counters if the import rule was open and closed, in this case we start over
                    if (parameters.ResetCountersOnStart)
                    {
                        _importRule.InitializeImport(false);
                    }
                    // Cleared after the first call, so a later call with the same parameters
                    // object, as in the per-serial loop of Import(List), keeps the counters.
                    parameters.ResetCountersOnStart = false;
                    //--------------------------------------------------------
                    string moreInfo;
                    VNQuery statusFilterQuery = _assetProject.Queries.Get(100);
                    // A missing query and a query without conditions both take the fallback
                    // sentence.
                    if (statusFilterQuery != null && statusFilterQuery.ConditionExpressions.Count > 0)
                    {
                        moreInfo = $"Devices need to meet these conditions of the query 'System: Sync From Google': {statusFilterQuery.ConditionExpressions.Print()}\n";
                    }
                    else
                    {
                        moreInfo = "Since the query 'System: Sync From Google' has no conditions, it will not be used to additionally filter them ";
                    }
                    moreInfo += "before synchronizing with VIZOR.";
                    //--------------------------------------------------------
                    #region Determine the timestamp to import from, if necessary, and other parameters
                    SetImportTimeRange(parameters);
                    // Continuation keeps the caller's setting only for full syncs without
                    // Source_Filter_2; see UseImportContinuation.
                    parameters.UseImportContinuation = UseImportContinuation(parameters);
                    #endregion
                    //--------------------------------------------------------
                    //--------------------------------------------------------
                    var importProcess = new ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices>(_assetProject, _importRule, parameters);
                    //--------------------------------------------------------
                    var gCon = new GoogleConnector(_importRule, _directoryService);
                    // A non-empty ImportItemOnly skips the OU walk and runs one query with an
                    // empty OU including children.
                    if(!string.IsNullOrEmpty(parameters.ImportItemOnly)) 
                    {
                        Import_OneDevice(parameters, gCon, importProcess);
                    }
                    else
                    {
                        Import_ChromebooksFromOUs(parameters, gCon, importProcess);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
        /// <summary>
        /// Treats DateTime.MaxValue as not given. A start of MaxValue is replaced by the rule's
        /// timestamp; any other value, including the MinValue set by the missing-serial import, is
        /// kept, so that import has no lower bound. An end of MaxValue becomes the rule record's
        /// Planned_End_Date unless that field is empty (MinValue), in which case it stays MaxValue.
        /// </summary>
        private void SetImportTimeRange(ImportProcessParameters parameters) 
        {
            if (parameters.ImportFromTS == DateTime.MaxValue)
            {

                parameters.ImportFromTS = _importRule.GetTimestampToImportFrom(_assetProject, parameters);
            }
            if (parameters.ImportUntilTS == DateTime.MaxValue)
            {
                DateTime until = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Planned_End_Date);
                if (until != DateTime.MinValue)
                {
                    parameters.ImportUntilTS = until;
                }
            }
        }
        /// <summary>
        /// Decides whether all OUs, including their children, are scanned with a single Google query:
        /// when Source Filter 2 holds a serial number query, when only one item is imported, or during daytime hours.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>True -> will do only 1 google engine query </returns>
        private bool ScanAllOUsInOneQuery(ImportProcessParameters parameters)
        {
            bool oneQuery = false;
            // Contains is case-sensitive, so only the lower-case marker counts.
            if (!string.IsNullOrEmpty(_importRule.Source_Filter_2)) {
                oneQuery = _importRule.Source_Filter_2.Contains(QRY_SN);
            }
            if (!oneQuery && !string.IsNullOrEmpty(parameters.ImportItemOnly))
            {
                oneQuery = true;
            }
            if (!oneQuery)
            {
                // Local clock test: at 04:59 Hours is 4 and fails, 05:00 through 19:59 pass, 20:00
                // fails, so outside those hours each OU is crawled child by child.
                var now = DateTime.Now.TimeOfDay;
                if (now.Hours > 4 && now.Hours < 20)
                {
                    oneQuery = true;
                }
            }
            // Called once per top-level OU, so this line is logged for each OU and the clock
            // decision can change partway through a run.
            if (oneQuery)
            {
                _importRule.Logger.LogInformation("- Doing the scan in one query including the OU children - ", MqEventLog.EventLogLevel.ALL);
            }
            return oneQuery;
        }
        private void Import_ChromebooksFromOUs(ImportProcessParameters parameters, GoogleConnector gCon
            , ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices> importProcess)
        {
            // Source_Filter_1 holds the top-level OUs as a multi-choice value; a non-empty
            // override replaces the whole list rather than adding to it.
            MqCenCore.MultiChoiceValues OUs = new MultiChoiceValues(_importRule.Source_Filter_1);
            if (!string.IsNullOrEmpty(parameters.OverWrite_Source_Filter_1))
            {
                OUs = new MultiChoiceValues(parameters.OverWrite_Source_Filter_1);
            }
            //------------------------------
            int total = 0;
            // Start time is set once for the whole walk; the rate below is total divided by
            // minutes since then, e.g. 600 devices after 2 minutes gives 300.
            importProcess.Progress.StartTime = DateTime.Now;
            double rate = 0;
            var whatIsToBeSync = "ALL devices changed after the last sync";
            if (parameters.QueryNewEntitiesOnly)
            {
                whatIsToBeSync = "NEW devices enrolled after the last sync";
             }
            whatIsToBeSync += ". The device(s) will be synchronized scanning on these top level OUs:\n" +
                string.Join("\n", OUs.Values);
            _importRule.Logger.LogInformation("\n***************************************\n" +
                $"{importProcess.Progress.StartTime}: Starting to Sync {whatIsToBeSync}");
            // Only the single-query branch can end this loop early on a stop request; the crawling
            // branch stops its own child loop and the next top-level OU is still started.
            foreach (string ou in OUs.Values)
            {
                if (ScanAllOUsInOneQuery(parameters))
                {
                    Import_ChromebooksFromOneOU(parameters, gCon, importProcess, ou, true, out bool doNOTtryAgain);
                    if (doNOTtryAgain)
                    {//Stop the import was requested to stow
                        break;
                    }
                }
                else
                { //One google engine query per OU and one per child OU
                    Import_ChromebooksFromOUAndChildOUCrawling(parameters, gCon, importProcess, ou);
                }
                total += importProcess.Progress.TotalProcessed;
                rate = total / (DateTime.Now - importProcess.Progress.StartTime).TotalMinutes;
                _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing {whatIsToBeSync} from OU:{ou}. Total Processed so far: {total}. Rate (assets/min): {String.Format("{0:N2}%", rate)}");
                // The log is committed after every OU, so each OU's summary is written before the
                // next OU starts.
                _importRule.CommitLog(parameters.LogNumber);
            }
            _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing {whatIsToBeSync}. " +
                $"Total Processed: {total}. " +
                $"Top level OUs scanned: {string.Join("\n", OUs.Values)}\n" +
                $"***************************************\n. Rate (assets/min): {String.Format("{0:N2}%", rate)}");
        }
        private void Import_OneDevice(ImportProcessParameters parameters, GoogleConnector gCon
            , ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices> importProcess)
        {
            _importRule.Logger.LogInformation("\n***************************************\n" +
                $"{importProcess.Progress.StartTime}: Starting to Sync the device {parameters.ImportItemOnly}");
            // The OU is empty and children are included; the parameters passed on carry
            // ImportItemOnly. The stop flag is not read since there is only one query.
            Import_ChromebooksFromOneOU(parameters, gCon, importProcess, "", true, out bool doNOTtryAgain);
            
            _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing the device {parameters.ImportItemOnly}" +
                $". Total Processed: {importProcess.Progress.TotalProcessed}" +
                $"\n***************************************\n");
        }


        /// <summary>
        /// Queries the OU without children, then each child from GetAllOUChildren with one Google
        /// query apiece, ending the child loop when a query reports doNotTryAgain; children are
        /// skipped entirely if the parent's query already did.
        /// </summary>
        private void Import_ChromebooksFromOUAndChildOUCrawling(ImportProcessParameters parameters, GoogleConnector gCon
            , ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices> importProcess, string ou)
        {
            try
            {
                Import_ChromebooksFromOneOU(parameters, gCon, importProcess, ou, false, out bool doNOTtryAgain);
                //-------------------------------------
                // Second level OUs for _ou
                //-------------------------------------
                if(!doNOTtryAgain)
                 { 
                    IEnumerable<string>  ouChildren = gCon.GetAllOUChildren(ou);
                    int counter = 1;
                    foreach (string ouChild in ouChildren)
                    {
                        // Count() re-enumerates the children for each log line; the counter gives
                        // positions such as (3/12).
                        _importRule.Logger.LogInformation($"{DateTime.Now}\tProcessing child OU\t{ouChild} ({counter}/{ouChildren.Count()}).");
                        Import_ChromebooksFromOneOU(parameters, gCon, importProcess, ouChild, false, out doNOTtryAgain);
                        if (doNOTtryAgain)
                        {//Stop the import was requested to stow
                            break;
                        }
                        counter++;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }

        }
        private void Import_ChromebooksFromOneOU(ImportProcessParameters parameters, GoogleConnector gCon
            , ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices> importProcess
            , string ou, bool includeChildrenOUs, out bool doNotTryAgain)
        {
            // Set false first, so an exception thrown before ExecuteRequest leaves the flag false.
            doNotTryAgain = false;
            try
            {
                GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum projection = GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                // FULL requests all device fields; ImportMinimumSourceInfo switches to BASIC to
                // request fewer.
                if (parameters.ImportMinimumSourceInfo)
                {
                    projection = GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC;
                }
                GoogleConstants.ChromeosdevicesResource.ListRequest devicesRequest = gCon.GetDevicesRequest(ou, projection, parameters, includeChildrenOUs);
                GoogleData.ChromeOsDevices firstPage = GoogleConnector.ExecuteRequest(devicesRequest, _importRule, out doNotTryAgain);
                int count = 0;
                if (firstPage != null && firstPage.Chromeosdevices != null)
                {
                    count = firstPage.Chromeosdevices.Count;
                }
                _importRule.Logger.LogInformation("Google returned: " + count + " devices in the first page for the specified query and OU " 
                    + (includeChildrenOUs ? " (including child OUs): " : " (not including child OUs): ") 
                    + ou, MqEventLog.EventLogLevel.ALL);
                // Header records the OU and the query text sent, for the log written during this
                // import.
                parameters.FirstLogHeader = "OU: " + ou + ", Google Query:" + devicesRequest.Query;
                // An empty or null first page only commits the log; otherwise the converter is
                // bound to ImportFromTS and importProcess.Import gets the request along with the
                // page by ref.
                if (firstPage != null && count > 0)
                {
                        //-------------------------------------
                        GoogleAssetConverter converter = new GoogleAssetConverter(_assetProject, _importRule, parameters.ImportFromTS);
                    importProcess.Import(devicesRequest, ref firstPage, converter);
                } 
                else
                {
                    _importRule.CommitLog(parameters.LogNumber);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }  
        }
        /// <summary>
        /// Import all, not only enrolled, update devices
        /// </summary>
        private bool UseImportContinuation(ImportProcessParameters parameters)
        {
            // Starts from the caller's flag and forces it off for new-only queries or whenever
            // Source_Filter_2 is set; e.g. a full sync with an empty Source_Filter_2 and a caller
            // flag of true keeps true.
            bool result = parameters.UseImportContinuation;
            if (parameters.QueryNewEntitiesOnly)
            {
                result = false;
            }
            else if(!string.IsNullOrEmpty(_importRule.Source_Filter_2))
            {
                result = false;
            }
            return result;
        }
        //******************************************************************
        public void ReconcileAndAddIfMissing(ReconciliationParams reconParams)
        {
            // Scans each OU of Source_Filter_1, with children and active devices only; the
            // override used by the regular import is not consulted. Missing devices are imported
            // OU by OU as the scan goes.
            try 
            {
                var gCon = new GoogleConnector(_importRule, _directoryService);
                MqCenCore.MultiChoiceValues OUs = new MultiChoiceValues(_importRule.Source_Filter_1);
                //------------------------------
                _importRule.Logger.LogInformation("\n***************************************\n" +
                $"{DateTime.Now}: Starting to look for NEW devices in all designated OUs. This is a special scan to identify devices that are not seen by other methods.. " +
                $"Top level OUs to scan: {string.Join(",", OUs.Values)}");
                // Literal 2 matches the LogNumber that Import_Chromebooks sets for Google.
                _importRule.CommitLog(2); //log number 2
                //------------------------------
                foreach (string ou in OUs.Values)
                {
                    ReconcileAndAddIfMissing_FromOU(gCon, ou, includeChildrenOUs: true, onlyActive: true, reconParams);
                }
                _importRule.Logger.LogInformation("\n***************************************\n" +
                    $"{DateTime.Now}: Finished sync'ing NEW devices (in all designated OUs). " +
                    $". Top level OUs scanned: {string.Join(",", OUs.Values)}");
                _importRule.CommitLog(2); //log number 2
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }

        }
        /// <summary>
        /// Pages through the devices of one OU, checks each serial against the asset project, then
        /// imports every serial not found in this OU through the one-device path.
        /// </summary>
        private void ReconcileAndAddIfMissing_FromOU(GoogleConnector gCon, string ou, bool includeChildrenOUs, bool onlyActive, ReconciliationParams reconParams)
        {
            try
            {
                //------------------------------
                GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum projection = GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC;
                // FULL is needed only for reconciling, which reads OrgUnitPath, AnnotatedAssetId
                // and DeviceId; the existence check alone reads only SerialNumber.
                if (reconParams.ReconcileExistingAssets)
                {
                    projection = GoogleConstants.ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                }
                GoogleConstants.ChromeosdevicesResource.ListRequest devicesRequest = gCon.GetAllDevicesRequest(ou, projection, includeChildrenOUs, onlyActive);
                // doNotTryAgain is not read in this loop; paging ends on a null or empty page, a
                // missing NextPageToken, or the size cap below.
                GoogleData.ChromeOsDevices devicesPage = GoogleConnector.ExecuteRequest(devicesRequest, _importRule, out bool doNotTryAgain);
                int total = 0;
                string childrenTitle = includeChildrenOUs ? " (and inside OUs)" : " (but not inside OUs)";
                var assetsNotFound = new List<string>();
                while (devicesPage != null && devicesPage.Chromeosdevices != null && devicesPage.Chromeosdevices.Count > 0)
                {
                    VerifyAndReconcileDevices(devicesPage.Chromeosdevices, assetsNotFound, ou, reconParams);
                    total += devicesPage.Chromeosdevices.Count;
                    Logger.LogInformation($"{DateTime.Now}: Verifying assets from OU {ou}{childrenTitle}. {total} verified so far");
                    //-----------------------------
                    devicesRequest.PageToken = devicesPage.NextPageToken;
                    if (string.IsNullOrEmpty(devicesRequest.PageToken))
                    { //no more pages after processing the first page
                        break;
                    }
                    devicesPage = GoogleConnector.ExecuteRequest(devicesRequest, _importRule, out doNotTryAgain);
                    // Checked after the next page is fetched: once more than 300000 devices were
                    // verified, that page is dropped; with 500-device pages total passes 300000
                    // after page 601, and page 602 is fetched but not verified.
                    if (total > 300000)
                    {
                        break;
                    }
                }
                var serialNumbersNotFound = string.Join(",", assetsNotFound);
                // The list gathers serials from all pages of this OU without duplicates; after
                // logging, each one runs a separate one-device import, and an empty list imports
                // nothing.
                _importRule.Logger.LogInformation($"\n{DateTime.Now}: {total} assets verified in OU {ou}{childrenTitle}.\n" +
                    $"Missing assets:{assetsNotFound.Count}\n{serialNumbersNotFound}");
                //-------------------------
                _importRule.CommitLog(2); //log number 2
                //importing the assets that were in google but not in vizor
                Import(assetsNotFound);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
        /// <summary>
        /// Checks one page: each serial missing from the asset project is added once to
        /// assetsNotFound, found records are reconciled only when ReconcileExistingAssets is set,
        /// and every serial, found or not, goes into the verified list.
        /// </summary>
        private void VerifyAndReconcileDevices(IList<GoogleData.ChromeOsDevice> chromeosdevices, List<string> assetsNotFound, string ou
            , GoogleAssetImporter.ReconciliationParams reconParams)
        {
            try
            {
                var devicesVerified = new List<string>();
                // Pushed before the loop and popped after it, so ExtraLog applies only to the
                // lookups and reconciliation of this page.
                MqEventLog.PushLevel(MqEventLog.EventLogLevel.ExtraLog);
                foreach (GoogleData.ChromeOsDevice chromeosdevice in chromeosdevices)
                {
                    CyneZo.Field serialNumberField = _assetProject.Fields.GetField(Asset.DtsFields.SerialNumber);
                    string serialNumber = chromeosdevice.SerialNumber;
                    DtsRecord reconciledRecord = null;
                    // Exists fills reconciledRecord with the record matched on the serial number
                    // field; that record is the one reconciled.
                    if (!_assetProject.Records.Exists(serialNumberField, serialNumber, ref reconciledRecord))
                    {
                        if(!assetsNotFound.Contains(serialNumber))
                        {
                            assetsNotFound.Add(serialNumber); //missing assets in VZ
                        }
                    }
                    else if (reconParams.ReconcileExistingAssets)
                    {
                        ReconcileGoogleDeviceWithVZAsset(chromeosdevice, reconciledRecord, reconParams);
                    }
                    devicesVerified.Add(serialNumber);
                }
                MqEventLog.PopLevel();
                var serialNumbersVerified = string.Join(",", devicesVerified);
                // The verified list is logged only when details were asked for or the rule's
                // logger is at ExtraLog or above.
                if(reconParams.ReportDetails || _importRule.Logger.CurrentLogLevel >= MqEventLog.EventLogLevel.ExtraLog)

                {
                    _importRule.Logger.LogInformation($"{DateTime.Now}: These assets were verified and reconciled with VZ:\n{serialNumbersVerified}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
        private void Import(List<string> serialNumbersToImport)
        {
            try
            {
                // ImportFromTS = MinValue is not the MaxValue marker, so SetImportTimeRange keeps
                // it instead of the rule's timestamp.
                var parameters = new ImportProcessParameters();
                //------------
                // Eventually we may need to go deeper into the past and update records even if we have Last Sync value later in time
                parameters.ImportFromTS = DateTime.MinValue;
                //------------
                foreach (var assetSN in serialNumbersToImport)
                {
                    // One parameters object serves every serial, so changes made during one call,
                    // such as ResetCountersOnStart cleared and UseImportContinuation recomputed,
                    // carry into the next; ImportItemOnly makes Import route to Import_OneDevice.
                    parameters.ImportItemOnly = assetSN;
                    Logger.LogInformation("Adding asset:" + assetSN);
                    Import(parameters);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
        //Convert the chromebook devices to vizor assets and import
        private void ImportChromebooksList_Fast(IList<GoogleData.ChromeOsDevice> devicesToImport)
        {
            // No Google query is made: the given devices are converted and written as one page
            // through ImportPage, with the converter assigned directly and no lower time bound.
            var parameters = new ImportProcessParameters();
            //------------
            // Eventually we may need to go deeper into the past and update records even if we have Last Sync value later in time
            parameters.ImportFromTS = DateTime.MinValue;
            //------------
            var importProcess = new ImportProcess<GoogleData.ChromeOsDevice, AssetBase, GoogleData.ChromeOsDevices>(_assetProject, _importRule, parameters);
            var converter = new GoogleAssetConverter(_assetProject, _importRule, parameters.ImportFromTS);
            importProcess.Converter = converter;
            importProcess.ImportPage(devicesToImport);
            _importRule.Logger.LogInformation($"Added assets [Fast Method]:{string.Join(",", devicesToImport.Select(x=> x.SerialNumber))}", MqEventLog.EventLogLevel.ALL);
        }
        /// <summary>
        /// Same check as ReconcileAndAddIfMissing_FromOU, but the parent OU is scanned without
        /// children and then each child from GetAllOUChildren separately, so missing serials are
        /// imported per OU; a null child list ends after the parent.
        /// </summary>
        private void AddIfMissing_FromOUAndChildren(GoogleConnector gCon, string ou, ReconciliationParams reconParams)
        {
            try
            {
                ReconcileAndAddIfMissing_FromOU(gCon, ou, includeChildrenOUs: false, onlyActive: true, reconParams);

                //-------------------------------------
                // Second level OUs for _ou
                //-------------------------------------
                {
                    IEnumerable<string> ouChildren = gCon.GetAllOUChildren(ou);
                    if (ouChildren != null)
                    {
                        int counter = 1;
                        foreach (string ouChild in ouChildren)
                        {
                            _importRule.Logger.LogInformation($"{DateTime.Now}\tProcessing child OU\t{ouChild} ({counter}/{ouChildren.Count()}).");
                            ReconcileAndAddIfMissing_FromOU(gCon, ouChild, includeChildrenOUs: false, onlyActive: true, reconParams);
                            counter++;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }

        }           
        private void ReconcileGoogleDeviceWithVZAsset(GoogleData.ChromeOsDevice gDevice, MqCenCore.DtsRecord assetRec, ReconciliationParams reconParams)
        {
            try
            {
                // notes collects every mismatch text; missingInVZDetected means relinking is
                // wanted, saveInVZ means the OU changed.
                string notes = "";
                bool missingInVZDetected = false;
                bool saveInVZ = false;
                //-----------------------------------------
                FieldValueCollection dtsValues = assetRec.FieldValuesToSave();
                //-----------------------------------------
                FieldValueCollection vzVal = assetRec.GetFieldValues(Asset.DtsFields.IntegrationSource
                    , Asset.DtsFields.Source_Type
                    , Asset.DtsFields.Organizational_Unit
                    , Asset.DtsFields.AssetTag
                    , Asset.DtsFields.ExternalID
                    );
                //-----------------------------------------
                int src = vzVal.GetValueL(Asset.DtsFields.IntegrationSource);
                // A mismatched integration source, source type or external ID is only reported
                // unless LinkAssetWithGoogle is set, in which case it flags relinking.
                if (src != this._importRule.ID)
                {
                    notes += "the integration source is currently not " + this._importRule.ID + " but " + src;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        notes += "... fixing the link";
                        missingInVZDetected = true;
                    }
                }
                //-----------------------------------------
                int srcTyp = vzVal.GetValueL(Asset.DtsFields.Source_Type);
                if (srcTyp != 42)
                {
                    notes += "the source type is currently not " + _importRule.ImportSource + " but " + srcTyp;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        notes += "... fixing the link";
                        missingInVZDetected = true;
                    }
                }
                //------------------------
                string ou = vzVal.GetValueS(Asset.DtsFields.Organizational_Unit);
                // An OU mismatch is always corrected from Google, whatever LinkAssetWithGoogle
                // says: the Google path is added to the values to save and saveInVZ is set.
                if (gDevice.OrgUnitPath != ou)
                {
                    notes +=  "the OU in VZ is:" + ou + " but in Google:" + gDevice.OrgUnitPath + ", ";
                    notes += "... getting the OU from Google";
                    dtsValues.Add(Asset.DtsFields.Organizational_Unit, gDevice.OrgUnitPath, "");
                    saveInVZ = true;
                }
                //------------------------
                string assetTag = vzVal.GetValueS(Asset.DtsFields.AssetTag);
                // An asset tag mismatch is only noted; the record's tag is not changed here.
                if (gDevice.AnnotatedAssetId != assetTag)
                {
                    notes += "the Asset Tag in VZ is:" + assetTag + " but in Google it is:" + gDevice.AnnotatedAssetId + ", ";
                }
                //-----------------------------------------
                string ext = vzVal.GetValueS(Asset.DtsFields.ExternalID);
                if (gDevice.DeviceId != ext)
                {
                    notes += "the External ID in VZ is:" + ext + " but the Google ID is:" + gDevice.DeviceId;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        notes += "... fixing the link";
                        missingInVZDetected = true;
                    }
                }
                //-----------------------------------------
                if (!string.IsNullOrEmpty(notes))
                {
                    // Notes are logged whenever any mismatch was found; a clean match is logged
                    // only with ReportDetails.
                    _importRule.Logger.LogInformation($"{DateTime.Now}: Notes after the reconciliation of the asset with SN:{gDevice.SerialNumber} : {notes}");
                }
                else if(reconParams.ReportDetails)
                {
                    _importRule.Logger.LogInformation($"{DateTime.Now}: The asset with SN:{gDevice.SerialNumber} was checked and the Asset ID, OU and Google ID are the same ");
                }
                // Relinking goes through LinkToVZAsset with the same value collection, before one
                // Update call saves both the relink values and any OU change.
                if (missingInVZDetected)
                {
                    var googleDevice = new MqCenCore.GoogleDevice(gDevice, _importRule, _session);
                    googleDevice.LinkToVZAsset(dtsValues);
                }
                if (saveInVZ || missingInVZDetected)
                {
                    assetRec.Update(dtsValues, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }
    } 
}
