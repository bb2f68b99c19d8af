/*
 * Exposes MVC actions that run Google directory work for integration records: device, user and OU
 * syncs, device OU moves, lost-device handling, pending actions, device counts, file uploads and
 * credential resets. Most actions follow the same order. They open a trusted MqCensusSessionCore
 * from the service logon info file, build a GSuiteClient on that session, and then either fetch a
 * GoogleConnector or open a SessionDispatcher session. They run the operation and finally close
 * the session. An id of 0 means every id returned by GetIntegrationIDs, and any other value means
 * just that integration. Results come back as redirects, views or StandardResponse objects.
 * AuthCallbackController receives the OAuth redirect and exchanges the authorization code for a
 * token.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Mvc.Filters;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Logging;
using GSuiteAPI;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Holder that pairs a view id with a SQL string; GlobalState keeps a list of these.
    /// </summary>
    public class WebFieldSQL
    {

        public Int32 ViewID { get; set; }
        public string SQL { get; set; }
    }

    /// <summary>
    /// The list is created on the first read of WebFieldSQLs and the same instance is returned
    /// after that. Every caller in the AppDomain therefore reads and changes one shared list.
    /// </summary>
    public static class GlobalState
    {
        static List<WebFieldSQL> _sqls;
        public static List<WebFieldSQL> WebFieldSQLs
        {
            get
            {
                if (_sqls == null)
                {
                    _sqls = new List<WebFieldSQL>();
                }
                return _sqls;
            }
            
        }
    }

    public class GSuiteController : Controller
    {
        private const string ApplicationName = "VIZOR";
        private const string QRY_STR_SIMULATION_MODE = "sim";
        /// <summary>
        /// Action name in this controller that the device and upload actions redirect to once their
        /// work is under way.
        /// </summary>
        private const string VIEW_SYNC_IN_PROGRESS = "SyncInProgress";
        /// <summary>
        /// Passed to OpenTrustedSession together with the user and session file from the service
        /// logon info file in every action that opens a session.
        /// </summary>
        private const string ServicePassword = "<service-password>";
        #region devices
        /// <summary>
        /// Delegates to Sync for devices only. The Devices branch of Sync never sets Result to
        /// false, so the else branch is reached only when Sync caught an exception and returned its
        /// NotEnabled redirect.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncDevices(int id)
        {
            ActionResult ret = null;
            StandardResponse response = await Sync(id, null, MqCenCore.ImportRule.ImportEntityType.Devices);
            if (response.Result)
            {
                ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
            }
            else
            {
                ret = Redirect(response.Redirect);
            }
            return ret;
        }

        /// <summary>
        /// Syncs a single asset. gClient.OpenSession resolves the id into an import rule, an asset
        /// and the integration record id, and the connector for that integration then syncs just
        /// that asset.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncDevice(Int32 id)
        {
            ActionResult ret = null;
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    var gClient = new GSuiteAPI.GSuiteClient(session);
                    MqCenCore.ImportRule ir;
                    MqCenCore.Asset a;
                    Int32 integrationRecID;

                    // The three out values come back together. integrationRecID selects the
                    // connector and a is the asset handed to SyncDevice. On failure,
                    // response.Redirect is where the browser is sent.
                    var response = gClient.OpenSession(id,out ir, out a, out integrationRecID,this);
                    if (response.Result)
                    {
                        RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationRecID);
                        google.SyncDevice(a);
                        ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
                    }
                    else
                    {
                        ret = Redirect(response.Redirect);
                    }
                }
                // Reached whether OpenTrustedSession returned true or false.
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Same as SyncDevices(0), so devices are synced for every integration id.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ChomeOSDevicesToXML()
        {
            return await SyncDevices(0);
        }
        #endregion devices


        /// <summary>
        /// Anonymous sign-in entry point. It starts from the default logon URL and appends the
        /// redirect that SignIn produces, but only when SignIn succeeds.
        /// </summary>
        [AllowAnonymous]
        public RedirectResult LogOn()
        {
            // If GetDefaultLogonURL throws, the catch leaves this empty string as the redirect
            // target.
            string url = "";

            try
            {
                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);
                url = ExternalLogon.GetDefaultLogonURL(HttpContext.Request); 
                MqCenCore.ExternalLogonInfo logonInfo = GSuiteAPI.GSuiteClient.GetLogonInfo(Request);
                ExternalLogon exLogon = new ExternalLogon(Request);
                string logonRedirect;
                if (exLogon.SignIn(logonInfo, out logonRedirect))
                {
                    // logonRedirect is appended to the default URL, not used on its own.
                    url += logonRedirect;
                    MqUtilsNET.MqEventLog.LogInformation("Successful sign in. Redirecting to:" + url);
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogInformation("Logon failed with logoninfo . Redirecting to:" + url, MqUtilsNET.MqEventLog.EventLogLevel.Core);

                }
                
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }


            return Redirect(url);
        }

        // GET: SignIn
        [HttpGet]
        public ActionResult IndexAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                return View();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [HttpGet]
        public ActionResult SyncInProgress()
        {
            return View();
        }


        [HttpPost]
        public async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> UpdateDevicesOU(MqCenCore.WebRequestEntity.RequestSetDevicesOU request)
        {
            // AssetIDs must hold at least one entry, because this line indexes [0] before the try
            // block.
            MqUtilsNET.MqEventLog.LogInformation("Moving asssets starting with id:" + request.AssetIDs[0] + " to OU:" + request.OU);

            // Default failure response. It is returned unchanged if the trusted session cannot be
            // opened or anything throws inside the try.
            StandardResponse ret = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    MqCenCore.VNProject devProj = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.Devices);
                    List<int> NonUpdatedOUs = new List<int>();
                    GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                    foreach (int assetID in request.AssetIDs)
                    {
                        MqCenCore.Asset asset = new MqCenCore.Asset(devProj, assetID);
                        if (asset is object )
                        {
                            // Each asset's IntegrationSource field picks its connector, so one
                            // request can move devices that belong to different integrations.
                            Int32 integrationSourceRecId = asset.DtsRecAsset.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);
                            RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationSourceRecId);
                            // The ExternalID field holds the device id used on the Google side. A
                            // false return from UpdateOUOfDeviceInGoogle records the asset as not
                            // moved.
                            string externalId = asset.DtsRecAsset.GetFieldValueS(MqCenCore.Asset.DtsFields.ExternalID);
                            if (!google.UpdateOUOfDeviceInGoogle(externalId, request.OU))
                                NonUpdatedOUs.Add(assetID);
                        }
                    }
                    session.CloseSession();
                    if (NonUpdatedOUs.Count>0)
                    {
                        // Partial success still counts as success. For example, with 3 assets and
                        // 1 failure, 1 != 3 gives Result true with the "Some OUs NOT updated"
                        // message; with 3 failures out of 3, Result is false.
                        ret.Result = !(NonUpdatedOUs.Count == request.AssetIDs.Length);
                        // Redirect is cleared on both branches, so the caller doesn't follow the
                        // NotEnabled page once the loop has run.
                        ret.Redirect = "";
                        ret.Message = "Some OUs NOT updated";
                    }
                    else
                    {
                        ret.Result = true;
                        ret.Redirect = "";
                        ret.Message = "OUs updated";
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }


        [HttpPost]
        public async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> OnLostDevices(MqCenCore.WebRequestEntity.RequestSetDevicesOU request)
        {
            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("For assset id:" + request.AssetIDs[0]);

                var assetId = MqUtilsNET.MqCenUtils.IfNullL(request.AssetIDs[0]);
                // Ids of 0 or below skip all work, and the default failure response is returned
                // without a session being opened.
                if (assetId > 0)
                {
                    MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                    var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                    {
                        MqCenCore.VNProject proj = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.Devices);
                        // The device record is read straight from the Devices project to get its
                        // IntegrationSource, which selects the connector.
                        MqCenCore.DtsRecord rec = proj.Records.GetRecord(assetId, false);
                        if (rec != null)
                        {
                            Int32 integrationSourceRecId = rec.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);
                            GSuiteClient gClient = new GSuiteClient(session);
                            RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationSourceRecId);
                            // The connector receives a one-element array. Only a true return
                            // switches the response to success; a false return or a missing record
                            // leaves the failure default.
                            if (google.OnLostDevices(new Int32[] { assetId }))
                            {
                                ret.Result = true;
                                ret.Redirect = "";
                                ret.Message = "On Lost Device Processed Successfully";
                            }

                        }
                    }
                    session.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }




        [HttpGet]
        public StandardResponse Reset(int integrationRecID)
        {
            StandardResponse ret = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                bool openedSession = session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword);

                GSuiteClient gClient = new GSuiteClient(session);
                gClient.Reset(integrationRecID);
                ret.Result = true;
                ret.Redirect = "";
                ret.Message = "";

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return ret;
        }


        [HttpGet]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            // Returned as an empty result if the trusted session fails or an exception is caught.
            ActionResult ret = new ContentResult();

            ServiceCensusCore.RequestResponseEntities.StandardResponse response = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    GSuiteClient gClient = new GSuiteClient(session);

                    // The match needs the trailing ampersand. For example, "?reent=1&x=2" skips
                    // the reset, but "?x=2&reent=1" does not match and resets again.
                    if (Request.Url.Query.Contains("reent=1&"))
                    {
                        MqUtilsNET.MqEventLog.LogInformation("Re-entering method after authentication. Do not reset the credentials again.", MqUtilsNET.MqEventLog.EventLogLevel.Core);
                    }
                    else
                    {
                        gClient.Reset(id);
                    }

                    MqCenCore.ImportRule ir = MqCenCore.ImportRuleCollection.Get(id, session);
                    response = await gClient.SessionDispatcher.OpenSession(ir, this);
                    // There are three outcomes. Success with no redirect goes to the Success page.
                    // Any non-blank redirect is followed whether Result is true or false. A
                    // failure without a redirect is returned as JSON.
                    if ((response.Result) && (String.IsNullOrWhiteSpace(response.Redirect)))
                    {
                        response.Result = true;
                        response.Redirect = "/connect/Success.html";
                        ret = Redirect(response.Redirect);
                    }
                    else if (!String.IsNullOrWhiteSpace(response.Redirect))
                    {
                        ret = Redirect(response.Redirect);
                    }
                    else
                    {
                        ret = Json(response, JsonRequestBehavior.AllowGet);
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return ret;
        }


        [HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            // Entities run in the order given, so each integration syncs devices first and then
            // users.
            StandardResponse response = await Sync(0, null, MqCenCore.ImportRule.ImportEntityType.Devices, MqCenCore.ImportRule.ImportEntityType.Users);
            return Json(response, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Shared worker for the sync actions. The outer loop walks the integration ids and the
        /// inner loop walks syncEntities in the order passed. ret starts as success and is replaced
        /// only by a failed Users session or by a caught exception.
        /// </summary>
        private async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> Sync(int onlyIntegrationRecID, int[] fieldsToSync, params MqCenCore.ImportRule.ImportEntityType[] syncEntities)
        {
            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = true, Redirect = "", Message = "Sync done." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    Int32[] integrationIDs;
                    // 0 selects every id from GetIntegrationIDs; any other value limits the run to
                    // that single integration.
                    if (onlyIntegrationRecID == 0)
                    {
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new Int32[] { onlyIntegrationRecID };
                    }

                    foreach (int integrationID in integrationIDs)
                    {
                        foreach (MqCenCore.ImportRule.ImportEntityType syncEntity in syncEntities)
                        {
                            // A fresh GSuiteClient is built for each integration and entity pair,
                            // all on the same trusted session.
                            GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                            if (syncEntity == MqCenCore.ImportRule.ImportEntityType.Users)
                            {
                                MqCenCore.ImportRule importRule = MqCenCore.ImportRuleCollection.Get(integrationID, session);
                                // Users require an open dispatcher session for the import rule
                                // before SyncUsers. Groups are updated afterwards with the same
                                // rule, so the users exist before group membership is applied.
                                var response = await gClient.SessionDispatcher.OpenSession(importRule, this);
                                if (response.Result)
                                {
                                    gClient.SyncUsers(importRule);
                                    RecordImporter.UserImportRule userImporter;
                                    userImporter = new RecordImporter.UserImportRule(session, importRule);
                                    userImporter.UpdateGroups(importRule);
                                }
                                else
                                {
                                    // A failure is kept even if later integrations succeed. For
                                    // example, with ids [4, 7], if 4 fails to open and 7 succeeds,
                                    // the failure response from 4 is returned.
                                    ret = response;
                                }
                            }
                            if (syncEntity == MqCenCore.ImportRule.ImportEntityType.Devices)
                            {
                                // Devices go through the connector for the integration id, with
                                // default ImportProcessParameters; this branch never changes ret.
                                RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationID);
                                MqCenCore.ImportProcessParameters options = new MqCenCore.ImportProcessParameters();
                                google.SyncDevices(options);
                            }
                        }
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                // Any exception stops the remaining integrations and replaces ret with the generic
                // failure and its NotEnabled redirect.
                ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing. See event log for more information." };
            }

            return ret;
        }






        /// <summary>
        /// Pushes one device record to Google through its integration's connector. There is no try
        /// block here, so exceptions reach the caller. The success response is returned even when
        /// the record or the connector is missing.
        /// </summary>
        public async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> UpdateDevice(MqCenCore.AssetRequest asset)
        {
            MqUtilsNET.MqEventLog.LogInformation("Updating asset id :" + asset.ID + ", device in Google:" + asset.ExternalID);

            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = true, Redirect = "", Message = "" };

            MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
            var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
            if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
            {
                GSuiteClient gClient = new GSuiteClient(session);

                MqCenCore.VNProject proj = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.Devices);

                MqCenCore.DtsRecord rec = proj.Records.GetRecord(asset.ID, false);
                if (rec != null)
                {
                    Int32 integrationSourceRecId = rec.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);
                    RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationSourceRecId);
                    if (google != null)
                    {
                        // Of the connector calls in this file, only this one follows a null check
                        // on the connector.
                        google.UpdateDeviceInGoogle(rec, false, false);
                    }
                }
            }
                

            session.CloseSession();


            return ret;
        }


        [HttpGet]
        public async Task<StandardResponse> ExecutePendingActions()
        {
            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Checking if there are pending actions for devices.");

                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    MqCenCore.VNProject devProj = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.Devices);

                    Int32[] integrationIDs;
                    integrationIDs = GSuiteClient.GetIntegrationIDs(session);

                    foreach (int integrationID in integrationIDs)
                    {
                        GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                        RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationID);

                        google.ActionExecuter.ExecutePendingActions();
                    }
                    ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = true, Redirect = "", Message = "Task complete." };
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }

        [HttpGet]
        public async Task<ActionResult> SyncUsers()
        {
            ActionResult ret = null;
            var response = await Sync(0, null, MqCenCore.ImportRule.ImportEntityType.Users);
            if (response.Result)
            {
                // Success returns the browser to the GSuite IndexAsync view instead of
                // SyncInProgress.
                ret = RedirectToAction("IndexAsync", "GSuite");
            }
            else
            {
                ret = Redirect(response.Redirect);
            }
            return ret;
        }

        public async Task<ActionResult> SyncUsersInfo(int onlyIntegrationRecID, int[] fieldsToSync)
        {
            ActionResult ret = null;
            // Sync is called with 0, so every integration id is processed whatever
            // onlyIntegrationRecID holds; fieldsToSync is forwarded as given.
            var response = await Sync(0, fieldsToSync, MqCenCore.ImportRule.ImportEntityType.Users);
            if (response.Result)
            {
                ret = RedirectToAction("IndexAsync", "GSuite");
            }
            else
            {
                ret = Redirect(response.Redirect);
            }
            return ret;
        }

        #region FileUpload

        [HttpPost]
        public async Task<ActionResult> UploadFile(FileOperation fileOperation)
        {
            ActionResult ret = null;
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                    MqCenCore.ImportRule ir = MqCenCore.ImportRuleCollection.Get(fileOperation.TargetSystem, session);
                    var response = await gClient.SessionDispatcher.OpenSession(ir, this);
                    if (response.Result)
                    {
                        gClient.UploadFile(ir, fileOperation.Source, fileOperation.Target);

                        ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
                    }
                    else
                    {
                        ret = Redirect(response.Redirect);
                    }
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }



        [HttpGet]
        public async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> SyncOUs(Int32 id)
        {

            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = true, Redirect = "", Message = "Sync done." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {

                    Int32[] integrationIDs;
                    if (id == 0)
                    {
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new Int32[] { id };
                    }

                    foreach (int integrationID in integrationIDs)
                    {

                        GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                        RecordImporter.GoogleConnector google = gClient.GetGoogleConnector_OpenSession(integrationID);
                        google.SyncOUs();

                    }
                }

                session.CloseSession();

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }


        [HttpGet]
        public async Task<ServiceCensusCore.RequestResponseEntities.StandardResponse> CountDevices(Int32 id)
        {
            ServiceCensusCore.RequestResponseEntities.StandardResponse ret = new ServiceCensusCore.RequestResponseEntities.StandardResponse() { Result = true, Redirect = "", Message = "Task complete." };
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                var infoFile = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile, ServicePassword))
                {
                    Int32[] integrationIDs;
                    if (id == 0)
                    {
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new Int32[] { id };
                    }

                    foreach (int integrationID in integrationIDs)
                    {
                        GSuiteAPI.GSuiteClient gClient = new GSuiteAPI.GSuiteClient(session);
                        MqCenCore.ImportRule importRule = MqCenCore.ImportRuleCollection.Get(integrationID, session);
                        bool openedSession = await gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, Request.Url);
                        if (openedSession)
                        {
                            RecordImporter.GoogleConnector google;
                            // The connector is built directly from the import rule and the session
                            // the dispatcher holds for this integration, instead of through
                            // GetGoogleConnector_OpenSession.
                            google = new RecordImporter.GoogleConnector(importRule, gClient.SessionDispatcher.Get(integrationID));
                            google.CountDevices();
                        }
                        // Overwritten on each pass, so the last integration decides the result.
                        // For example, with ids [3, 5] where 3 opens and 5 does not, Result is
                        // false; with no ids at all it stays true.
                        ret.Result = openedSession;
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }


        [HttpGet]
        public string GetVersion()
        {
            string ret = "no version retrieved";
            try
            {
                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);

                ret = "Current Log Level:" + MqUtilsNET.MqEventLog.CurrentLogLevel + Environment.NewLine;


                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);

                ret += fileVersion.FileVersion;
                // Newlines become <br> so the two parts show on separate lines when a browser
                // renders the text.
                ret = ret.Replace(Environment.NewLine, "<br>");
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return ret;
        }
        #endregion

    }

    [AuthorizationCodeActionFilter]
    public class AuthCallbackController : Controller
    {
        /// <summary>
        /// Logger from the Google API ApplicationContext, used for the library-level trace messages
        /// alongside MqEventLog.
        /// </summary>
        protected static readonly ILogger Logger = Google.ApplicationContext.Logger.ForType<AuthCallbackController>();
        /// <summary>
        /// Joins Error, ErrorDescription and ErrorUri, logs them, and returns them HTML-encoded as
        /// content. If building that text throws, null is returned.
        /// </summary>
        protected ActionResult OnTokenError(Google.Apis.Auth.OAuth2.Responses.TokenErrorResponse errorResponse)
        {
            try
            {
                string error = errorResponse.Error + ", " + errorResponse.ErrorDescription + "," + errorResponse.ErrorUri;
                MqUtilsNET.MqEventLog.LogError(error);
                return Content("Error: " + HttpUtility.HtmlEncode(error));
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return null;
            }
        }

        /// <summary>
        /// 10000 ms, so the callback has ten seconds to exchange the code and find the redirect.
        /// </summary>
        [AsyncTimeout(10000)]
        public async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            try
            {
                // The integration id travels in the OAuth state in the query string. When none can
                // be read (0), the fixed record id below is used.
                int integrationRecID = AppFlowMetadata.GetIntegrationIDFromState(Request.Url.Query);
                if (integrationRecID == 0)
                {
                    integrationRecID = 15;
                }
                MqUtilsNET.MqEventLog.LogInformation("AuthCallback. For the VZ integration id:" + integrationRecID + "\nURL:" + Request.Url.GetLeftPart(UriPartial.Path));

                // An empty code means the provider sent error parameters instead, and these are
                // turned into a TokenErrorResponse.
                if (string.IsNullOrEmpty(authorizationCode.Code))
                {

                    var errorResponse = new Google.Apis.Auth.OAuth2.Responses.TokenErrorResponse(authorizationCode);
                    Logger.Info("Received an error. The response is: {0}", errorResponse);
                    return OnTokenError(errorResponse);
                }

                Logger.Debug("Received an authorization code");

                string uri = Request.Url.ToString();
                // The query is stripped so the URI matches the redirect URI sent with the
                // authorization request; OAuth 2.0 requires the same value at token exchange. A
                // URL with no "?" makes Substring throw, and the catch returns that error as
                // content.
                uri = uri.Substring(0, uri.IndexOf("?"));

                // Flow data for the integration id. A null result is reported as an error instead
                // of attempting the exchange.
                var flowData = AuthResources.GetFlowData(integrationRecID, "", "", "");
                if (flowData is object)
                {
                    var flow = flowData.Flow;
                    string userId = flowData.GetUserId(this);

                    // The token is stored in the flow's data store under userId.
                    // CancellationToken.None is passed instead of taskCancellationToken.
                    var token = await flow
                        .ExchangeCodeForTokenAsync(userId, authorizationCode.Code, uri, CancellationToken.None)
                        .ConfigureAwait(false);

                    // Reads the redirect that was saved in the data store for this user and state
                    // when authorization began, and sends the browser back there.
                    var redirectUri = await Google.Apis.Auth.OAuth2.Web.AuthWebUtility
                        .ExtracRedirectFromState(flow.DataStore, userId, authorizationCode.State)
                        .ConfigureAwait(false);


                    return new RedirectResult(redirectUri);
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogError("Could not get the flow data for client id:" + integrationRecID, MqUtilsNET.MqEventLog.EventLogLevel.Core);
                    return Content("Error: Could not get the flow data for client id:" + integrationRecID);
                }

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                // Any exception text is returned to the browser as the response content after
                // being logged.
                return Content("Error: " + ex);
            }
        }
    }
}
