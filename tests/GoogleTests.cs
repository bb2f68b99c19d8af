/*
 * Tests Google device and user import code, both called directly (GoogleTests) and through the web
 * service's GSuite routes (GSuiteRoutesTests), against the HTTP server that GoogleStandIn starts
 * from google.json. GoogleTests builds a DirectoryService from a client ID, a refresh token and
 * that server's URL. It wraps the service with an ImportRule in a GoogleConnector, then asserts on
 * the asset, user, organization, log and mail records the connector writes. GSuiteRoutesTests logs
 * on a caller, sends its token header, and drives the routes over HTTP, keeping each rule's token
 * JSON in its Configuration field. Both classes record the rules they add in _rules, and their
 * Dispose methods remove those rules along with the test assets, test-domain users and mapped
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using MqCenCore;
using RecordImporter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The services' stand-in serving Google's OAuth and Directory from tests/data/google.json.
    /// </summary>
    public sealed class GoogleStandIn : StandInServers
    {
        public GoogleStandIn() : base("google.json")
        {
        }
    }

    /// <summary>
    /// 008's Google jobs, called as 009's routes call them, against the Directory stand-in.
    /// </summary>
    public class GoogleTests : IClassFixture<ProgramDatabases>, IClassFixture<GoogleStandIn>, IDisposable
    {
        /// <summary>
        /// Used for every record and data store access in setup, assertions and Dispose.
        /// </summary>
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly GoogleStandIn _google;
        private readonly VNProject _assets;
        /// <summary>
        /// IDs of the rules created through Rule(). Dispose deletes them.
        /// </summary>
        private readonly List<int> _rules = new List<int>();

        public GoogleTests(ProgramDatabases databases, GoogleStandIn google)
        {
            // The ProgramDatabases fixture must report the databases created before any record is
            // touched.
            Assert.True(databases.Created);
            _google = google;
            _assets = _session.Projects.Get(VNProject.ProjTemplate.Computers);
        }

        public void Dispose()
        {
            // Runs after each test. It deletes that test's rules, the Computers records under an
            // empty filter, the users on the test email domain, the queued mails and the mapped
            // groups. The asserts on absent assets and on mail subjects depend on this cleanup.
            foreach (int id in _rules)
                RecordImporterTests.DeleteRule(_session, id);
            RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Computers, "");
            RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Users, "[Email_1] LIKE '%@oak.edu'");
            _session.Projects.Get(VNProject.ProjTemplate.HelpDesk).DataStore(VNDataStore.DataStoreType.Mail).ExecuteNonQuery("DELETE FROM tblMailQueue");
            _session.DataStore(VNDataStore.DataStoreType.Config).ExecuteNonQuery("DELETE FROM tblImportMappedGroups");
        }

        /// <summary>
        /// The Directory service as 009 builds it: the stored refresh token, Google's token server
        /// and base URI from settings (here the stand-in).
        /// </summary>
        private DirectoryService Service(string refreshToken = "rt-good")
        {
            return Service(_google.Url, refreshToken);
        }

        /// <summary>
        /// GSuiteRoutesTests also calls this overload, passing its own server URL. The flow points
        /// at the server's auth and token paths, and the credential starts with only a refresh
        /// token, so the first API call exchanges it at url + "token". The tests pass "rt-revoked"
        /// for a refresh token the server refuses.
        /// </summary>
        internal static DirectoryService Service(string url, string refreshToken = "rt-good")
        {
            AuthorizationCodeFlow flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(url + "auth", url + "token")
            {
                ClientSecrets = new ClientSecrets { ClientId = "g-client", ClientSecret = "g-secret" }
            });
            UserCredential credential = new UserCredential(flow, "admin", new TokenResponse { RefreshToken = refreshToken });
            // BaseUri sends every Directory request to the given server instead of the public API
            // host.
            return new DirectoryService(new BaseClientService.Initializer { HttpClientInitializer = credential, BaseUri = url, ApplicationName = "tests" });
        }

        /// <summary>
        /// Adds a GSuite device rule for the given customer ID and OU filter, with user sync
        /// switched on. The optional more callback can add fields before the record is saved, as
        /// the LastRun and LostOU tests do. The new ID is recorded for Dispose, and a fresh
        /// ImportRule is loaded from it.
        /// </summary>
        private ImportRule Rule(string customer = "C01", string ous = "/Schools", Action<FieldValueCollection> more = null)
        {
            int id = RecordImporterTests.AddRule(_session, ImportRule.ImportEntityType.Devices, ImportRule.SourceSystemType.GSuite, new string[0], v =>
            {
                v.Add(ConfigurationItem.DtsFields.TenantID, customer);
                v.Add(ImportRule.GoogleFields.Source_Filter_1, ous);
                v.Add(ImportRule.GoogleFields.SyncUsers, 1);
                more?.Invoke(v);
            });
            _rules.Add(id);
            return new ImportRule(_session, id);
        }

        private GoogleConnector Connector(ImportRule rule, string refreshToken = "rt-good")
        {
            // Each call builds a new DirectoryService and credential, so connectors never share a
            // cached access token.
            return new GoogleConnector(rule, Service(refreshToken));
        }

        /// <summary>
        /// Arguments alternate field and value, for example (SerialNumber, "SN-B1", ExternalID,
        /// "d3"). Each asset also gets AssetType 2, and the saved record is read back.
        /// </summary>
        private DtsRecord AddAsset(params object[] fieldsAndValues)
        {
            FieldValueCollection v = _assets.FieldValuesToSave();
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                v.Add((DeclaredDtsField)fieldsAndValues[i], fieldsAndValues[i + 1]);
            v.Add(Asset.DtsFields.AssetType, 2);
            return _assets.Records.GetRecord(_assets.Records.Create(v));
        }

        private DtsRecord AssetWithSerial(string serial)
        {
            // Finds the asset by serial number. The assertions expect null when none exists.
            return _assets.Records.GetRecordWithAnyKey(serial, Asset.DtsFields.SerialNumber.ID);
        }

        private ChromeOsDevice Device(string serial)
        {
            // Reads one device back from the server with the query id:<serial> under customer C01.
            // It takes element [0], so the call fails if nothing matches.
            ChromeosdevicesResource.ListRequest req = Service().Chromeosdevices.List("C01");
            req.Query = "id:" + serial;
            return req.Execute().Chromeosdevices[0];
        }

        private string[] Mails()
        {
            // Subjects of the mails queued in the help desk mail store, used to check which
            // warnings were sent.
            return _session.Projects.Get(VNProject.ProjTemplate.HelpDesk).DataStore(VNDataStore.DataStoreType.Mail)
                .ExecuteQuery("SELECT tSubject FROM tblMailQueue").Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        private void SetMailAddress()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            // Gives the Global settings a sender address before the tests that expect a queued
            // mail.
            global.UpdateField(global.Project.Fields.GetField("EmailFromAddress", true).ID, "it@oak.edu");
        }

        [Fact]
        public void SyncDevices_ImportsTheChromebooksOfTheRuleOUs_AfterCopyingTheOUList()
        {
            ImportRule rule = Rule();
            // SyncDevices is expected to import SN-A1 and SN-A2 from the rule's /Schools filter,
            // with their external ID, OU, tag, top user and source rule, but not SN-B1. It must
            // also add /Lost to the OU choice list, which shows the OU list was copied as well.
            Connector(rule).SyncDevices(new ImportProcessParameters());

            DtsRecord a1 = AssetWithSerial("SN-A1");
            Assert.Equal("d1", a1.GetFieldValueS(Asset.DtsFields.ExternalID));
            Assert.Equal("/Schools/North", a1.GetFieldValueS(Asset.DtsFields.Organizational_Unit));
            Assert.Equal("TAG-1", a1.GetFieldValueS(Asset.DtsFields.AssetTag));
            Assert.Equal("ann@oak.edu", a1.GetFieldValueS(Asset.DtsFields.Top_Console_User));
            Assert.Equal(rule.ID, a1.GetFieldValueL(Asset.DtsFields.IntegrationSource));
            Assert.NotNull(AssetWithSerial("SN-A2"));
            Assert.Null(AssetWithSerial("SN-B1"));
            Assert.True(_assets.Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues.ValueExists("/Lost"));
        }

        [Fact]
        public void SyncDevice_BringsOneDeviceBySerialNumber_ForAnAsset()
        {
            ImportRule rule = Rule();
            DtsRecord rec = AddAsset(Asset.DtsFields.SerialNumber, "SN-B1");
            // Syncs a single asset that has only a serial number; it must come back linked to
            // device d3.
            Connector(rule).SyncDevice(new Asset(_assets, rec.ID));
            Assert.Equal("d3", _assets.Records.GetRecord(rec.ID).GetFieldValueS(Asset.DtsFields.ExternalID));
        }

        [Fact]
        public void Import_PagesThroughTheListByPageToken()
        {
            ImportRule rule = Rule();
            GoogleConnector gc = Connector(rule);
            ChromeosdevicesResource.ListRequest req = gc.GetDevicesRequest("/Schools", ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);
            // One result per page forces a second page, so the first page must carry a
            // NextPageToken.
            req.MaxResults = 1;
            ChromeOsDevices page = GoogleConnector.ExecuteRequest(req, rule, out bool stop);
            Assert.NotNull(page.NextPageToken);
            ImportProcessParameters p = new ImportProcessParameters { ImportFromTS = DateTime.MinValue };
            // The page already fetched is passed by ref with the request, so Import continues from
            // its token and both devices arrive.
            new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(_assets, rule, p).Import(req, ref page, new GoogleAssetConverter(_assets, rule, DateTime.MinValue));
            Assert.NotNull(AssetWithSerial("SN-A1"));
            Assert.NotNull(AssetWithSerial("SN-A2"));
        }

        [Fact]
        public void ExecutePendingActions_RunsEachAssetsActionOnItsDevice_AndClearsIt()
        {
            ImportRule rule = Rule();
            int disable = AddAsset(Asset.DtsFields.SerialNumber, "SN-B1", Asset.DtsFields.ExternalID, "d3", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.ToDoActions, (int)Asset.Action.disable).ID;
            int again = AddAsset(Asset.DtsFields.ExternalID, "d4", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.ToDoActions, (int)Asset.Action.disable).ID;
            int reboot = AddAsset(Asset.DtsFields.ExternalID, "d6", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.ToDoActions, (int)Asset.Action.chr_reboot).ID;

            Assert.True(Connector(rule).ActionExecuter.ExecutePendingActions());

            Assert.Equal("DISABLED", Device("SN-B1").Status);
            foreach (int id in new[] { disable, again, reboot })
                Assert.Null(_assets.Records.GetRecord(id).GetFieldValue(Asset.DtsFields.ToDoActions));
            // A disabled device's asset is also expected to have Managed set to 0.
            Assert.Equal(0, _assets.Records.GetRecord(disable).GetFieldValueL(Asset.DtsFields.Managed));
        }

        [Fact]
        public void ExecutePendingActions_GoesPastAPassOfAssetsWhoseActionsFail()
        {
            ImportRule rule = Rule();
            // Twenty assets have external IDs the server does not know, so their reboots fail. The
            // valid reboot added after them must still run, which shows execution goes past a long
            // run of failing assets.
            for (int i = 0; i < 20; i++)
                AddAsset(Asset.DtsFields.ExternalID, "nope-" + i, Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.ToDoActions, (int)Asset.Action.chr_reboot);
            int reboot = AddAsset(Asset.DtsFields.ExternalID, "d6", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.ToDoActions, (int)Asset.Action.chr_reboot).ID;
            Connector(rule).ActionExecuter.ExecutePendingActions();
            Assert.Null(_assets.Records.GetRecord(reboot).GetFieldValue(Asset.DtsFields.ToDoActions));
        }

        [Fact]
        public void Execute_TakesTheActionByNameOrNumber_AndKeepsItWhenItFails()
        {
            GoogleActionExecuter exec = Connector(Rule()).ActionExecuter;
            AssetBase asset = new AssetBase(_assets) { ExternalID = "d6" };
            FieldValueCollection fvc = _assets.FieldValuesToSave();
            Assert.True(exec.Execute(asset, "chr_Powerwash", fvc));
            Assert.Equal("<mqnull>", fvc.GetValueS(Asset.DtsFields.ToDoActions));
            // The action can also be given as the enum's number in text form, while an unknown
            // name returns false.
            Assert.True(exec.Execute(asset, ((int)Asset.Action.chr_wipe_users).ToString(), fvc));
            Assert.False(exec.Execute(asset, "no_such_action", _assets.FieldValuesToSave()));
            FieldValueCollection failed = _assets.FieldValuesToSave();
            Assert.False(exec.Execute(new AssetBase(_assets) { ExternalID = "nope" }, Asset.Action.chr_reboot, failed));
            Assert.Null(failed.Get(Asset.DtsFields.ToDoActions));
            Assert.Contains("failed to execute", failed.GetValueS(Asset.DtsFields.ActivityLog));
        }

        [Fact]
        public void OnLostDevices_DisablesTheDevice_OrMovesTheAssetToTheLostOU()
        {
            ImportRule rule = Rule();
            int lost = AddAsset(Asset.DtsFields.ExternalID, "d5", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.Status, 4, Asset.DtsFields.UpdatedDate, DateTime.Now).ID;
            // If the rule has no LostOU, the lost asset's device is expected to become DISABLED.
            Assert.True(Connector(rule).OnLostDevices(new[] { lost }));
            Assert.Equal("DISABLED", Device("SN-C1").Status);
            Assert.True(Connector(rule).OnLostAllDevices(DateTime.Today));

            // Once LostOU is set and the OUs are synced so /Lost is a known choice, OnLostDevices
            // must set the asset's OU to /Lost.
            ImportRule withOU = Rule(more: v => v.Add(ImportRule.GoogleFields.LostOU, "/Lost"));
            Connector(withOU).SyncOUs();
            Assert.True(Connector(withOU).OnLostDevices(new[] { lost }));
            Assert.Equal("/Lost", _assets.Records.GetRecord(lost).GetFieldValueS(Asset.DtsFields.Organizational_Unit));
        }

        [Fact]
        public void UpdateDeviceInGoogle_PushesTheAssetsValues_AndOUMovesTheDevice()
        {
            GoogleConnector gc = Connector(Rule());
            DtsRecord rec = AddAsset(Asset.DtsFields.ExternalID, "d6", Asset.DtsFields.SerialNumber, "SN-D1", Asset.DtsFields.AssetTag, "TAG-9", Asset.DtsFields.Notes, "cart 4");
            // The asset's tag and notes must reach the device as AnnotatedAssetId and Notes.
            Assert.True(gc.UpdateDeviceInGoogle(rec, false, false));
            Assert.Equal("TAG-9", Device("SN-D1").AnnotatedAssetId);
            Assert.Equal("cart 4", Device("SN-D1").Notes);

            Assert.True(gc.UpdateOUOfDeviceInGoogle("d6", "/Schools/South"));
            Assert.Equal("/Schools/South", Device("SN-D1").OrgUnitPath);
            // An OU path the server does not know makes the move return false.
            Assert.False(gc.UpdateOUOfDeviceInGoogle("d6", "/Nowhere"));
        }

        [Fact]
        public void ReconcileDevices_AddsMissingOnes_AndRelinksExistingOnesWithGooglesOU()
        {
            ImportRule rule = Rule();
            Connector(rule).SyncOUs();
            // This asset has serial SN-A2, no external ID and an OU that differs from the
            // server's. Reconcile must link it to d2, set the rule as its source, take the
            // server's OU, and also create the missing SN-A1 asset.
            int a2 = AddAsset(Asset.DtsFields.SerialNumber, "SN-A2", Asset.DtsFields.Organizational_Unit, "/Lost").ID;
            Connector(rule).ReconcileGoogleDevicesWithVZAssets();
            DtsRecord rec = _assets.Records.GetRecord(a2);
            Assert.Equal("d2", rec.GetFieldValueS(Asset.DtsFields.ExternalID));
            Assert.Equal(rule.ID, rec.GetFieldValueL(Asset.DtsFields.IntegrationSource));
            Assert.Equal("/Schools/South", rec.GetFieldValueS(Asset.DtsFields.Organizational_Unit));
            Assert.NotNull(AssetWithSerial("SN-A1"));
        }

        [Fact]
        public void CheckAssetSyncIsHealthy_MailsWhenAnIntegrationHasNotRunForDays()
        {
            SetMailAddress();
            // A rule whose LastRun is ten days old must make the health check report NOT OK and
            // queue the warning mail.
            Rule(more: v => v.Add(ConfigurationItem.DtsFields.LastRun, DateTime.Now.AddDays(-10)));
            string log = GoogleConnector.CheckAssetSyncIsHealthy(_session);
            Assert.Contains("NOT OK", log);
            Assert.Contains("Google Sync may need to be verified", Mails());
        }

        [Fact]
        public void NotSyncedAssets_AreStampedWhenInGoogle_OrFlaggedNotSeen_AndDevicesAreCountedPerOU()
        {
            ImportRule rule = Rule();
            DateTime old = DateTime.Today.AddDays(-10);
            // Both assets belong to the rule, have State 1 and were last imported ten days ago.
            // SN-A1 exists on the server and SN-GONE does not.
            int seen = AddAsset(Asset.DtsFields.SerialNumber, "SN-A1", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.State, 1, Asset.DtsFields.Last_Imported_Date, old).ID;
            int gone = AddAsset(Asset.DtsFields.SerialNumber, "SN-GONE", Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.State, 1, Asset.DtsFields.Last_Imported_Date, old).ID;
            GoogleConnector gc = Connector(rule);
            // Found devices get today's Last_Imported_Date, and missing ones get
            // NeedsAttention_NotSeenRecently set to 1.
            gc.VerifyIfNotSyncedAssetsExistInGoogle();
            Assert.Equal(DateTime.Today, _assets.Records.GetRecord(seen).GetFieldValueD(Asset.DtsFields.Last_Imported_Date).Date);
            Assert.Equal(1, _assets.Records.GetRecord(gone).GetFieldValueL(Asset.DtsFields.NeedsAttention_NotSeenRecently));

            // CountDevices returns the total under the rule's OU and also appends a per-OU count
            // line to the rule's log.
            Assert.Equal(2, gc.CountDevices());
            Assert.Contains("The number of devices in Org Unit :/Schools is: 2", rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));
        }

        [Fact]
        public void NotSyncedAssets_AreLeftWithoutGooglesAnswer_AndAllAreVerifiedPastAHundredNotInGoogle()
        {
            ImportRule rule = Rule();
            // Creates 101 assets that are missing from the server, one more than a hundred.
            int[] gone = Enumerable.Range(0, 101).Select(i => AddAsset(Asset.DtsFields.SerialNumber, "SN-GONE-" + i, Asset.DtsFields.IntegrationSource, rule.ID, Asset.DtsFields.State, 1,
                Asset.DtsFields.Last_Imported_Date, DateTime.Today.AddDays(-10)).ID).ToArray();
            // With a revoked token there is no answer from the server, so nothing may be flagged
            // and the first asset stays at 0.
            Connector(rule, "rt-revoked").VerifyIfNotSyncedAssetsExistInGoogle();
            Assert.Equal(0, _assets.Records.GetRecord(gone[0]).GetFieldValueL(Asset.DtsFields.NeedsAttention_NotSeenRecently));

            // With a valid token, all 101 assets must be checked, the last one included, within
            // three minutes. Wait returns false on timeout, which fails the assert.
            Assert.True(System.Threading.Tasks.Task.Run(() => Connector(rule).VerifyIfNotSyncedAssetsExistInGoogle()).Wait(TimeSpan.FromMinutes(3)));
            Assert.Equal(1, _assets.Records.GetRecord(gone[100]).GetFieldValueL(Asset.DtsFields.NeedsAttention_NotSeenRecently));
        }

        [Fact]
        public void LoadOrganization_CreatesTheCustomersOrganization_AndLinksTheRule()
        {
            ImportRule rule = Rule();
            // Loads the customer's organization from the server, creates it and links it to the
            // rule, with C01 as its external ID.
            Connector(rule).LoadOrganization();
            Assert.Equal("Oak District", rule.Organization.Name);
            Assert.Equal(rule.Organization.ID, _session.Organizations.FindWithExternalID("C01").ID);
        }

        [Fact]
        public void SuspendUser_SuspendsTheGoogleUserOfTheAccount()
        {
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection v = users.FieldValuesToSave();
            v.Add(UserAccount.DtsFields.ExternalID, "u5");
            v.Add(UserAccount.DtsFields.Email_1, "eve@oak.edu");
            // Creates a user record with external ID u5, suspends it through the connector, then
            // lists users by email on the server to check Suspended.
            Assert.True(Connector(Rule()).SuspendUser(new UserAccount(_session, users.Records.Create(v))));
            UsersResource.ListRequest req = Service().Users.List();
            req.Customer = "C01";
            req.Query = "email=eve@oak.edu";
            Assert.True(req.Execute().UsersValue[0].Suspended);
        }

        [Fact]
        public void UserSync_ImportsTheUsersOfTheMappedOUsAndNestedGroups_AndReconcileTakesGooglesOU()
        {
            ImportRule rule = Rule();
            VNDataStore ds = _session.DataStore(VNDataStore.DataStoreType.Config);
            // Maps the /Schools OU to group Students and the Google group Teachers to group
            // Teachers for this rule. The connector is given a new ImportRule loaded after the
            // insert.
            ds.ExecuteNonQuery("INSERT INTO tblImportMappedGroups (nID, nImportRuleID, tExternalName, tInternalName) VALUES (1, " + rule.ID + ", '/Schools', 'Students'), (2, " + rule.ID + ", 'Teachers', 'Teachers')");
            GoogleConnector gc = Connector(new ImportRule(_session, rule.ID));
            new GoogleUserImporter(gc.DirectoryService, _session, gc.ImportRule).Sync(new ImportProcessParameters());

            UserAccount ann = _session.UserAccounts.FirstWithEmail("ann@oak.edu");
            Assert.Equal("Ann North", ann.Name);
            Assert.Equal("/Schools/North", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit));
            Assert.Contains("Students", ann.GetGroups());
            Assert.NotNull(_session.UserAccounts.FirstWithEmail("bob@oak.edu"));
            Assert.Contains("Teachers", _session.UserAccounts.FirstWithEmail("cat@oak.edu").GetGroups());
            Assert.NotNull(_session.UserAccounts.FirstWithEmail("dan@oak.edu"));
            // This address is expected to stay out of the import.
            Assert.Null(_session.UserAccounts.FirstWithEmail("eve@oak.edu"));

            // Changes one user's OU locally and deletes another user. Reconcile must restore the
            // server's OU and recreate the deleted user.
            ann.DtsRecUser.UpdateField(UserAccount.DtsFields.Organizational_Unit, "/Schools/South");
            RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Users, "[Email_1] = 'bob@oak.edu'");
            gc.ReconcileUsersFromOUsAndChildren();
            Assert.Equal("/Schools/North", _session.UserAccounts.FirstWithEmail("ann@oak.edu").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit));
            Assert.NotNull(_session.UserAccounts.FirstWithEmail("bob@oak.edu"));
        }

        [Fact]
        public void UserSync_OfTheRootOU_AsksForTheRootPath_AndGroupsThatContainEachOtherAreListedOnce()
        {
            ImportRule rule = Rule();
            // Maps the root OU '/' to Students; the rule's log must show the request used
            // orgUnitPath='/'.
            _session.DataStore(VNDataStore.DataStoreType.Config).ExecuteNonQuery("INSERT INTO tblImportMappedGroups (nID, nImportRuleID, tExternalName, tInternalName) VALUES (1, " + rule.ID + ", '/', 'Students')");
            GoogleConnector gc = Connector(new ImportRule(_session, rule.ID));
            new GoogleUserImporter(gc.DirectoryService, _session, gc.ImportRule).Sync(new ImportProcessParameters());
            Assert.Contains("orgUnitPath='/'", new ImportRule(_session, rule.ID).DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));

            // Clubs contains groups that contain each other, yet each member user must appear
            // once, giving exactly two addresses.
            Assert.Equal(new[] { "ann@oak.edu", "bob@oak.edu" }, new GoogleGroup("Clubs", Service(), rule).GetAllMemberUsers().OrderBy(m => m));
        }

        [Fact]
        public void ExecuteRequest_RetriesOnTheRateLimit_AndStopsAndMailsOnARevokedToken()
        {
            // Customer C02 makes the server answer with a rate limit. Both calls must still return
            // a result and leave stop false.
            ImportRule busy = Rule("C02");
            GoogleConnector gc = Connector(busy);
            Assert.NotNull(GoogleConnector.ExecuteRequest(gc.GetDevicesRequest(), busy, out bool stop));
            Assert.NotNull(GoogleConnector.ExecuteRequest(gc.GetDevicesRequest(), busy, out stop));
            Assert.False(stop);

            SetMailAddress();
            ImportRule revoked = Rule();
            // A revoked refresh token makes ExecuteRequest return null, set stop, and queue a
            // token-expired mail, which needs the sender address set above.
            Assert.Null(GoogleConnector.ExecuteRequest(Connector(revoked, "rt-revoked").GetDevicesRequest(), revoked, out stop));
            Assert.True(stop);
            Assert.Contains("Google Token Expired", Mails());
        }

        [Fact]
        public void OUs_AreSentAsPathsWithoutSlashes_AndChildrenListedByPath()
        {
            GoogleConnector gc = Connector(Rule());
            // A trailing slash on the path is dropped before lookup, both for the OU ID and for
            // the child listing.
            Assert.Equal("id:2", gc.GetOUID("/Schools/North/"));
            Assert.Equal(new[] { "/Schools/North", "/Schools/South" }, gc.GetAllOUChildren("/Schools/").OrderBy(x => x));
        }
    }

    /// <summary>
    /// 009's Google routes through the web service's host, with the Google stand-in as the
    /// integrations' service URL.
    /// </summary>
    public class GSuiteRoutesTests : IClassFixture<ServiceCensusCoreHost>, IClassFixture<GoogleStandIn>, IDisposable
    {
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly ServiceCensusCoreHost _host;
        private readonly GoogleStandIn _google;
        /// <summary>
        /// Redirects are not followed, so each route's Location can be read and followed by hand.
        /// The three-minute timeout covers the sync routes.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
        private readonly List<int> _rules = new List<int>();

        public GSuiteRoutesTests(ServiceCensusCoreHost host, GoogleStandIn google)
        {
            _host = host;
            _google = google;
            // Opens a trusted session for record access. It then logs on a caller against the
            // license store and sends that caller's token in the SecurityToken.NAME header on
            // every request.
            Assert.True(_session.OpenTrustedSession("MqService", ""));
            LogonInfo caller = new LogonInfo { LogonName = "portal" };
            Assert.True(new ViewSessionMgr().Logon(new VNDataStore(MqDBTools404.SQLServerManager.ConnectionString(""), SecurityToken.LICENSE_STORE), caller));
            _client.DefaultRequestHeaders.Add(SecurityToken.NAME, caller.Token);
        }

        public void Dispose()
        {
            // Same cleanup as GoogleTests, except that the mail queue is not cleared here.
            foreach (int id in _rules)
                RecordImporterTests.DeleteRule(_session, id);
            RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Computers, "");
            RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Users, "[Email_1] LIKE '%@oak.edu'");
            _session.DataStore(VNDataStore.DataStoreType.Config).ExecuteNonQuery("DELETE FROM tblImportMappedGroups");
        }

        /// <summary>
        /// A Google integration of the stand-in's client (Type 1, devices of /Schools, users of
        /// mapped /Schools), with the token JSON given.
        /// </summary>
        private int Rule(string token)
        {
            // Type, customer, client ID, secret and token JSON are stored on the rule, and
            // ServiceURL points at the same server the direct tests use, so the routes reach it
            // too.
            int id = RecordImporterTests.AddRule(_session, ImportRule.ImportEntityType.Devices, ImportRule.SourceSystemType.GSuite, new string[0], v =>
            {
                v.Add(ConfigurationItem.DtsFields.Type, 1);
                v.Add(ConfigurationItem.DtsFields.TenantID, "C01");
                v.Add(ConfigurationItem.DtsFields.ClientID, "g-client");
                v.Add(ConfigurationItem.DtsFields.SecretKey, "g-secret");
                v.Add(ConfigurationItem.DtsFields.Configuration, token);
                v.Add(ImportRule.RuleFields.ServiceURL, _google.Url);
                v.Add(ImportRule.GoogleFields.Source_Filter_1, "/Schools");
                v.Add(ImportRule.GoogleFields.SyncUsers, 1);
            });
            _rules.Add(id);
            return id;
        }

        private string Token(int rule)
        {
            // The rule's stored token JSON; the asserts expect "" after a reset or a refused
            // token.
            return new ImportRule(_session, rule).DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Configuration);
        }

        private HttpResponseMessage Get(string path)
        {
            return _client.GetAsync(_host.Url + path).Result;
        }

        private HttpResponseMessage Post(string path, string json)
        {
            // Posts json as UTF-8 application/json and returns the response unchecked.
            return _client.PostAsync(_host.Url + path, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void SetupAuthentication_ConnectsThroughGooglesConsent_KeepingTheToken_AndResetClearsIt()
        {
            int rule = Rule("");
            // SetupAuthentication redirects to the server's auth endpoint. The loop follows three
            // more Location headers by hand and must end at the success page with the issued
            // refresh token stored.
            HttpResponseMessage step = Get("GSuite/SetupAuthentication/" + rule);
            Assert.StartsWith(_google.Url + "auth?", step.Headers.Location.ToString());
            for (int i = 0; i < 3; i++)
                step = _client.GetAsync(step.Headers.Location).Result;
            Assert.Equal("/connect/Success.html", step.Headers.Location.ToString());
            Assert.Contains("\"refresh_token\":\"rt-good\"", Token(rule));

            Assert.Contains("\"Result\":true", Get("GSuite/Reset?integrationRecID=" + rule).Content.ReadAsStringAsync().Result);
            Assert.Equal("", Token(rule));
        }

        [Fact]
        public void SyncRoutes_BringDevicesAndUsersIn_AndAPendingActionReachesTheDevice()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            // PublicURL is set to this host, so URLs the service builds from it point back here.
            global.UpdateField(global.Project.Fields.GetField("PublicURL", true).ID, _host.Url);
            int rule = Rule("{\"refresh_token\":\"rt-good\"}");
            _session.DataStore(VNDataStore.DataStoreType.Config).ExecuteNonQuery("INSERT INTO tblImportMappedGroups (nID, nImportRuleID, tExternalName, tInternalName) VALUES (1, " + rule + ", '/Schools', 'Students')");

            // The sync route redirects to a result page. Its leading slash is trimmed so it can
            // join the host Url, and the page must report success.
            Assert.Contains("devices are synchronized", Get(Get("GSuite/SyncDevices/" + rule).Headers.Location.ToString().TrimStart('/')).Content.ReadAsStringAsync().Result);
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Computers);
            DtsRecord a1 = assets.Records.GetRecordWithAnyKey("SN-A1", Asset.DtsFields.SerialNumber.ID);
            Assert.Equal("d1", a1.GetFieldValueS(Asset.DtsFields.ExternalID));
            Assert.Contains("users are synchronized", Get(Get("GSuite/SyncUsers").Headers.Location.ToString().TrimStart('/')).Content.ReadAsStringAsync().Result);
            Assert.Contains("Students", _session.UserAccounts.FirstWithEmail("ann@oak.edu").GetGroups());

            // A disable queued on the imported asset is run by the route, and the device read back
            // from the server must be DISABLED.
            a1.UpdateField(Asset.DtsFields.ToDoActions, (int)Asset.Action.disable);
            Assert.Contains("\"Result\":true", Get("GSuite/ExecutePendingActions").Content.ReadAsStringAsync().Result);
            ChromeosdevicesResource.ListRequest req = GoogleTests.Service(_google.Url).Chromeosdevices.List("C01");
            req.Query = "id:SN-A1";
            Assert.Equal("DISABLED", req.Execute().Chromeosdevices[0].Status);
        }

        [Fact]
        public void ARevokedToken_OpensNoSession()
        {
            int rule = Rule("");
            Get("GSuite/Reset?integrationRecID=" + rule);
            new ImportRule(_session, rule).DtsRecord.UpdateField(ConfigurationItem.DtsFields.Configuration, "{\"refresh_token\":\"rt-revoked\"}");
            // With a refused token, CountDevices answers false and clears the stored token.
            // SyncDevices then redirects to the not-enabled page.
            Assert.Contains("\"Result\":false", Get("GSuite/CountDevices/" + rule).Content.ReadAsStringAsync().Result);
            Assert.Equal("", Token(rule));
            Assert.Equal("/connect/GSuite/NotEnabled.htm", Get("GSuite/SyncDevices/" + rule).Headers.Location.ToString());
        }

        [Fact]
        public void AConsentUnderWay_OutlivesAnotherIntegrationsReset()
        {
            int rule = Rule(""), other = Rule("");
            // Starts consent for one rule and resets a different rule partway through. Finishing
            // the first must still reach the success page.
            HttpResponseMessage step = Get("GSuite/SetupAuthentication/" + rule);
            Assert.Contains("\"Result\":true", Get("GSuite/Reset?integrationRecID=" + other).Content.ReadAsStringAsync().Result);
            for (int i = 0; i < 3; i++)
                step = _client.GetAsync(step.Headers.Location).Result;
            Assert.Equal("/connect/Success.html", step.Headers.Location?.ToString());
        }

        [Fact]
        public void UploadFile_PutsTheServerFileInTheDriveFolder()
        {
            int rule = Rule("{\"refresh_token\":\"rt-good\"}");
            // A unique temp file name, so the file can be picked out of the server's file listing.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(file, "inventory");
            Assert.Equal(HttpStatusCode.Redirect, Post("GSuite/UploadFile", "{\"TargetSystem\":" + rule + ",\"Source\":\"" + file + "\",\"Target\":\"folder-1\"}").StatusCode);

            HttpClient drive = new HttpClient();
            // Obtains an access token through the same refresh flow and reads the Drive file list
            // straight from the server.
            drive.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                ((UserCredential)GoogleTests.Service(_google.Url).HttpClientInitializer).GetAccessTokenForRequestAsync().Result);
            string files = "";
            // Polls up to 50 times, 200 ms apart (about 10 s), until the file name appears. The
            // sleep sits in the loop's iterator, so it runs after each try.
            for (int i = 0; i < 50 && !files.Contains(System.IO.Path.GetFileName(file)); i++, System.Threading.Thread.Sleep(200))
                files = drive.GetStringAsync(_google.Url + "drive/v3/files").Result;
            Assert.Contains("\"parents\":[\"folder-1\"],", files);
            Assert.Contains("\"content\":\"inventory\"", files);
            System.IO.File.Delete(file);
        }

        [Fact]
        public void LogOn_RefusesATokenGoogleDidNotSign()
        {
            // Removes the caller's token so the route sees an anonymous request.
            _client.DefaultRequestHeaders.Remove(SecurityToken.NAME);
            // Posts a credential string whose signature no key checks out. The route must redirect
            // to the logon page instead of logging anyone in.
            HttpResponseMessage answer = _client.PostAsync(_host.Url + "GSuite/LogOn", new FormUrlEncodedContent(new Dictionary<string, string> { ["credential"] = "eyJhbGciOiJSUzI1NiJ9.e30.c2ln" })).Result;
            Assert.Equal(_host.Url + "connect/logon.asp", answer.Headers.Location.ToString());
        }
    }
}

