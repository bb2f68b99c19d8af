namespace GSuiteAPI
{
    using Google.Apis.Admin.Directory.directory_v1;
    using Google.Apis.Admin.Directory.directory_v1.Data;
    using Google.Apis.Auth;
    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Auth.OAuth2.Flows;
    using Google.Apis.Auth.OAuth2.Mvc;
    using Google.Apis.Drive.v3;
    using Google.Apis.Drive.v3.Data;
    using Google.Apis.Services;
    using MqCenCore;
    using MqUtilsNET;
    using Newtonsoft.Json;
    using RecordImporter;
    using ServiceCensusCore;
    using ServiceCensusCore.RequestResponseEntities;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Cache;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Security;

    public class GSuiteClient
    {
        /// <summary>
        /// Milliseconds. Token validation and interactive session opening both wait at most this
        /// long.
        /// </summary>
        const int MAX_WAITING = 60000; //60 seconds
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

        const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        MqCensusSessionCore _session;
        public bool Simulation = false;
        public GSessionDispatcher SessionDispatcher { get; set; }


        /// <summary>
        /// Create instance of GSuiteClient which is used to sync files between
        /// GDrive and BRAVOVIO.
        /// </summary>
        /// <param name="session"></param>
        public GSuiteClient(MqCensusSessionCore session)
        {
            _session = session;
            SessionDispatcher = new GSessionDispatcher(session);
        }


        /// <summary>
        /// Mobile devices from the directory API. Currently returns no devices.
        /// </summary>
        /// <returns></returns>
        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            return null;
        }


        /// <summary>
        /// Synchronize gsuite with the projectusers file
        /// </summary>
        public void SyncUsers(ImportRule importRule)
        {
            try
            {
                // Errors are only logged, so the caller cannot tell whether the sync ran.
                GoogleUserImporter importer = new GoogleUserImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);
                ImportProcessParameters importProcessParameters = new ImportProcessParameters();

                importer.Sync(importProcessParameters);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Get logon info from provided request using credentials from parameter. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            string token = MqCenUtils.IfNull(request.Params["credential"]);
            return GetLogonInfo(token);
        }

        public static ExternalLogonInfo GetLogonInfo(string token) 
        {
            // This object is returned even for an invalid token or an error. In that case none of
            // its fields are filled from the token.
            ExternalLogonInfo logonInfo = new ExternalLogonInfo();

            try
            {
                MqEventLog.LogInformation("GetLogonInfo. token received:" + !string.IsNullOrEmpty(token));
                GoogleJsonWebSignature.Payload payload = null;

                if (IsValidToken(token, ref payload))
                {
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + payload.Subject);
                    logonInfo.UserName = payload.Email;
                    logonInfo.UserAccount.UserName = logonInfo.UserName;

                    logonInfo.UserAccount.Email = payload.Email;
                    logonInfo.UserAccount.FirstName = payload.GivenName;
                    logonInfo.UserAccount.LastName = payload.FamilyName;
                    logonInfo.UserAccount.PictureURL = payload.Picture;
                    logonInfo.UserAccount.ExternalID = payload.Subject;
                    logonInfo.UserAccount.Authentication = 99;
                    // Every Google sign-in gets only the built-in Employees group.
                    logonInfo.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception e)
            { 
                MqEventLog.LogError(e); 
            }
            return logonInfo;
        }

        /// <summary>
        /// Validate the Google token - save it for later if validation succeeds. It will be used in calls
        /// to retrieve the profile and sync with the content cache service
        /// </summary>
        /// <param name="Token"></param>
        /// <param name="payload">Payload object if successful</param>
        /// <returns>true or false depending on validation success or failure</returns>
        public static bool IsValidToken(string token, ref GoogleJsonWebSignature.Payload payload)
        {
            bool isValid = false;
            try
            {
                GoogleJsonWebSignature.ValidationSettings settings = new GoogleJsonWebSignature.ValidationSettings();
                // Only tokens issued for the client ID last published by ConfigureAuthentication
                // pass. GoogleJsonWebSignature.ValidateAsync throws on a wrong audience or a bad
                // signature.
                settings.Audience = new List<string>() { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) };
                
                Task<GoogleJsonWebSignature.Payload> validatedToken = GoogleJsonWebSignature.ValidateAsync(token, settings);
                // A faulted validation makes Wait throw, which the catch turns into false. On a
                // timeout or failure, payload is left unchanged.
                if(validatedToken.Wait(MAX_WAITING))
                {
                    MqEventLog.LogInformation("token validated with result:" + validatedToken.Result);
                    payload = validatedToken.Result;
                    isValid = true;
                }
                else
                {
                    isValid = false;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return isValid;
        }
        /// <summary>
        /// Initialize the singleton instance for Google Gsuite services. This will put a new one in place if not
        /// initialized yet.
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                // The Yes/No value is published even when it is No, so turning the setting off
                // overrides an earlier Yes.
                MqUtilsNET.YesNo.Values useGoogleForLogon = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.UseGoogleForAuthentication);
                MqEventLog.LogInformation("Initializing Authentication in BRAVOVIO via Google. Should enable?:" + useGoogleForLogon);
                GlobalVariables.Set(ConfigurationItemManager.Setting.UseGoogleForAuthentication.ToString(), (int)useGoogleForLogon);

                if (useGoogleForLogon == YesNo.Values.Yes)
                {
                    List<ImportRule> gSuites = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.GSuite, _session);
                    if (gSuites != null)
                    {
                        foreach (ImportRule gSuite in gSuites)
                        {
                            // Each enabled rule that syncs users overwrites the same global, so
                            // with several such rules the last one's client ID wins. When none
                            // qualifies, the previous client ID stays in place.
                            if (gSuite.SyncUsers)
                            {
                                MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + gSuite.ClientID);
                                GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, gSuite.ClientID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Reset a given Google integration to revoke the token and reconfigure
        /// Google Authentication for the application.
        /// </summary>
        /// <param name="integrationRecID"></param>
        public void Reset(int integrationRecID)
        {
            try
            {
                // ClearCachedSecurity logs its own errors, so ConfigureAuthentication runs even if
                // clearing failed.
                ClearCachedSecurity(integrationRecID);
                ConfigureAuthentication();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Clears the data store entirely by deleting the token. This was needed since there is no UI way (no option,
        /// ironically see here
        /// https://plus.google.com/+GoogleDevelopers/posts/JDGKXFC3ZNp) to request approval,
        /// resulting in a code 400 if calling this method twice.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID)
        {
            GSuiteDataStore store = null;
            try
            {
                if(AuthResources.GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata flow = AuthResources.GetFlowData(integrationRecID, "", "", "");
                    if(flow != null)
                    {
                        // If the flow's store is not a GSuiteDataStore, this cast throws. The
                        // catch then skips both ClearToken and ClearFlowData.
                        store = (GSuiteDataStore)flow.Flow.DataStore;
                    }
                }

                if (store == null)
                {
                    // This store is used only to blank the database token and the integration's
                    // cached entries.
                    store = new GSuiteDataStore(integrationRecID, "");
                }

                if(store != null)
                {
                    store.ClearToken();
                }
                // The flow data is dropped only after the token has been cleared.
                AuthResources.ClearFlowData(integrationRecID);
                MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Just a random filename for page results
        /// </summary>
        /// <param name="startRange"></param>
        /// <param name="EndRange"></param>
        /// <returns></returns>
        string GetFileName(int startRange, int EndRange)
        {
            // Example: GetFileName(1, 100) gives "ChromeOSDevices.xml_1-100_NNNNNN.xml", where
            // NNNNNN is from 100000 to 999999. The name carries ".xml" twice.
            Random r = new Random();
            return CHROMEBOOK_IMPORT_FILE + "_" + startRange + "-" + EndRange + "_" + r.Next(100000, 999999) + ".xml";
        }

        /// <summary>
        /// Gets a comma separated list of IDs for Google integration rules that are currently configued 
        /// and enabled.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
        {
            VNProject configProject = session.Projects.Get(VNProject.ProjTemplate.SystemProperties);
            CyneZo.SQLStatementBuilder sqlFilter = new CyneZo.SQLStatementBuilder();
            // Filters only on type and source system. Whether the rule is enabled is not part of
            // the filter.
            sqlFilter.AddEqualCondition(ConfigurationItem.DtsFields.Type, 1);
            sqlFilter.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GSuite);
            return configProject.Records.GetIDs(sqlFilter);
        }


        /// <summary>
        /// Upload a file
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        public async void UploadFile(ImportRule importRule, string sourceFilePath, string gParentFolderID)
        {
            // As async void, callers cannot await this or see its outcome. Every error is only
            // logged.
            string log = "Uploading file " + sourceFilePath + " to Google folder: " + gParentFolderID;
            try
            {
                // A missing source file is skipped without any log entry.
                if (System.IO.File.Exists(sourceFilePath))
                {
                    DirectoryService dService = SessionDispatcher.Get(importRule.ID);
                    // Drive calls reuse the directory service's credential initializer and
                    // application name.
                    DriveService service = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = dService.HttpClientInitializer,
                        ApplicationName = dService.ApplicationName
                    });

                    Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
                    body.Name = Path.GetFileName(sourceFilePath);
                    // With no parent ID the Drive API puts the file in the root of My Drive.
                    if (!string.IsNullOrWhiteSpace(gParentFolderID))
                    {
                        body.Parents = new List<string>() { gParentFolderID };
                    }
                    string fileId;
                    using (FileStream fsSource = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        FilesResource.CreateMediaUpload request = service.Files.Create(body, fsSource, "");
                        request.Fields = "*";
                        var progress = await request.UploadAsync(CancellationToken.None);
                        // A failed upload is logged but processing continues, so fileId may be
                        // null in the log below.
                        if (progress.Status == Google.Apis.Upload.UploadStatus.Failed)
                        {
                            MqEventLog.LogError(log + "\n" + progress.Exception.Message);
                        }
                        fileId = request.ResponseBody?.Id;
                    }
                    log = log + "Uploaded file.Id" + fileId;
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Download files
        /// </summary>
        public void DownloadFiles(ImportRule importRule)
        {
            DirectoryService dService = SessionDispatcher.Get(importRule.ID);
                    DriveService service = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = dService.HttpClientInitializer,
                        ApplicationName = dService.ApplicationName
                    });

            
            // Define parameters of request.
            FilesResource.ListRequest listRequest = service.Files.List();
            // Only the first page is read, so at most 10 files are listed even though
            // nextPageToken is requested.
            listRequest.PageSize = 10;
            listRequest.Fields = "nextPageToken, files(id, name)";

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = listRequest.Execute()
                .Files;
            string log = "Files:";
            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    log += file.Name + " " + file.Id;
                }
            }
            else
            {
                log += "No files found.";
            }
            MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Verbose);
        }


        internal StandardResponse OpenSession(int assetID, out ImportRule importRule, out Asset asset, out int integrationID, Controller controller)
        {
            importRule = null;
            asset = null;
            integrationID = 0;
            StandardResponse response = new StandardResponse();
            response.Result = false;
            // This NotEnabled redirect is returned unless the session task finishes within
            // MAX_WAITING, including when any step throws.
            response.Redirect = "/connect/GSuite/NotEnabled.htm";

            try
            {
                asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Resources).Records.GetRecord(assetID));
                // The asset's IntegrationSource field selects which import rule and Google session
                // are used.
                integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<StandardResponse> task = SessionDispatcher.OpenSession(importRule, controller);
                if (task.Wait(MAX_WAITING))
                {
                    response = task.Result;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return response;
        }

        //Allows us to open a non-interactive session. This is used for making RESTful calls
        //to Google. This will fail if a session is not already prest - for some reason, the 'token' in the flodatametadata
        //is null unless you have already opened up a refreshable token.
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector conn = null;
            try
            {
                // The public URL must end with "/" for this concatenation to give a valid path.
                Uri uri = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<bool> task = SessionDispatcher.OpenSessionNonInteractive(importRule, this, uri);
                // 180 * 1000 ms = 180 s, three times MAX_WAITING. A timeout, a false result or an
                // error all return null.
                if (task.Wait(180 * 1000))
                {
                    if (task.Result)
                    {
                        conn = new GoogleConnector(importRule, SessionDispatcher.Get(integrationID));
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return conn;
        }

    }



    /// <summary>
    /// Save the authentication token to a static objectfor now we'll save them to DB
    /// Credentials structure to hold a credential
    /// </summary>
    public static class SessionGsuite //Must be static because of within using.. and also null because of using
    {
        /// <summary>
        /// Maintain Sessions for the graph object. They are linked to the logged in user so it should be secure enough. 
        /// </summary>
        public static List<Item> Credentials
        {
            // Static and shared by every request and integration. It is null until the first
            // GSuiteDataStore is constructed.
            get;
            set;
        }
    }
    /// <summary>
    /// Value holds the JSON text that StoreAsync serialized for Key.
    /// </summary>
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
