/*
 * Tests the Microsoft importer, which turns Entra group members into users and Intune and Entra
 * devices into assets, against a local process that answers from tests/data/microsoft.json.
 * MicrosoftStandIn starts that process once for the class, gives it a certificate for its HTTPS
 * login, and sets environment variables with its URLs. AddAzureRule writes an asset rule and its
 * group mappings. Each test then runs AzureImporter or AzureConnector and checks the user and
 * asset records, and Cleanup removes what the rule made. The helpers are internal static so other
 * test classes can reuse them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyneZo;
using MqCenCore;
using RecordImporter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The services' stand-in serving tests/data/microsoft.json, its login on HTTPS with a
    /// certificate made for it (which this test process and the web host it starts trust), reached
    /// through the settings MQCEN_MICROSOFT_LOGIN and MQCEN_MICROSOFT_GRAPH.
    /// </summary>
    public sealed class MicrosoftStandIn : IDisposable
    {
        /// <summary>
        /// The Servers.exe process; it keeps serving while its standard input is open.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// A new temporary folder that serves as the child's config home and as openssl's working
        /// folder; Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mqcen-ms-" + Guid.NewGuid().ToString("N"));

        public MicrosoftStandIn()
        {
            // Listening on port 0 lets the system choose two free ports, one for HTTP and one for
            // HTTPS; the listeners are stopped at once so the server can bind those ports.
            System.Net.Sockets.TcpListener probe1 = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0), probe2 = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe1.Start();
            probe2.Start();
            int http = ((IPEndPoint)probe1.LocalEndpoint).Port, https = ((IPEndPoint)probe2.LocalEndpoint).Port;
            probe1.Stop();
            probe2.Stop();
            // Mono's HTTPS listener looks for a port's certificate and key as <port>.cer and
            // <port>.pvk in .mono/httplistener under its config home, which XDG_CONFIG_HOME below
            // sets to _dir.
            string certs = Path.Combine(_dir, ".mono", "httplistener");
            Directory.CreateDirectory(certs);
            // A fixed certificate (CN=127.0.0.1): Mono's HTTPS listener fails the handshake with some
            // freshly made RSA keys, so a key it is known to serve with is kept in data.
            string dir = AppDomain.CurrentDomain.BaseDirectory, data = Path.Combine(dir, "data");
            // The output paths are relative and resolve against _dir, Run's working folder; the
            // certificate is written as DER and, on the next line, the key as PVK with no
            // password.
            Run("x509 -in \"" + Path.Combine(data, "standin-cert.pem") + "\" -outform DER -out .mono/httplistener/" + https + ".cer");
            Run("rsa -in \"" + Path.Combine(data, "standin-key.pem") + "\" -outform PVK -pvk-none -out .mono/httplistener/" + https + ".pvk");
            // The thumbprint is read back from the written file; the validation callback and
            // MQCEN_TRUSTED_CERTIFICATE both match on it.
            string thumbprint = new X509Certificate2(Path.Combine(certs, https + ".cer")).Thumbprint;
            // A certificate is accepted when it passes the normal checks or has the thumbprint of
            // the one made here; any other is refused.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None || new X509Certificate2(cert).Thumbprint == thumbprint;
            // The web host started after this trusts it too.
            Environment.SetEnvironmentVariable("MQCEN_TRUSTED_CERTIFICATE", thumbprint);
            // The server gets the data file and both ports. Standard input is redirected so
            // Dispose can close it as the stop signal.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Servers.exe") + "\" \"" + Path.Combine(data, "microsoft.json") + "\" " + http + " " + https)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = _dir;
            _process = Process.Start(start);
            // Blocks until the server writes its first line, its sign that it is listening, so no
            // test reaches it before it is ready.
            _process.StandardOutput.ReadLine();
            // The login is on the HTTPS port and Graph is on the HTTP port under /v1.0.
            Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_LOGIN", "https://127.0.0.1:" + https + "/");
            Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH", "http://127.0.0.1:" + http + "/v1.0");
        }

        /// <summary>
        /// Runs openssl with the given arguments in _dir. Standard error is read to the end before
        /// the wait, so a full pipe cannot keep the child from exiting.
        /// </summary>
        private void Run(string openssl)
        {
            Process p = Process.Start(new ProcessStartInfo("openssl", openssl) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardError = true });
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }

        /// <summary>
        /// Clears the variables and the callback first, so nothing later reaches the stopped
        /// server. It then closes the server's input, waits up to 5 seconds, and kills the server
        /// if it is still running. Last, it deletes the certificate folder.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_LOGIN", null);
            Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH", null);
            Environment.SetEnvironmentVariable("MQCEN_TRUSTED_CERTIFICATE", null);
            ServicePointManager.ServerCertificateValidationCallback = null;
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000))
                _process.Kill();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// One database set and one MicrosoftStandIn are shared by every test of this class; each test
    /// removes its rule's records in a finally block.
    /// </summary>
    public class RecordImporterAzureTests : IClassFixture<ProgramDatabases>, IClassFixture<MicrosoftStandIn>
    {
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        public RecordImporterAzureTests(ProgramDatabases databases, MicrosoftStandIn standIn)
        {
            Assert.True(databases.Created);
        }

        /// <summary>
        /// An Entra/Intune rule of the stand-in's tenant that maps the Entra groups to local groups.
        /// </summary>
        internal static int AddAzureRule(MqCensusSessionCore session, string entities, string secret = "app-secret", params string[] groups)
        {
            // An asset rule with no field mappings. The action adds the tenant, client, secret and
            // entity list, and turns on group updates from the source.
            int id = RecordImporterTests.AddRule(session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.MicrosoftAzure, new string[0], v =>
            {
                v.Add(ConfigurationItem.DtsFields.TenantID, "contoso-tenant");
                v.Add(ConfigurationItem.DtsFields.ClientID, "importer-app");
                v.Add(ConfigurationItem.DtsFields.SecretKey, secret);
                v.Add(ConfigurationItem.DtsFields.EntitiesToSynchronize, entities);
                v.Add(ImportRule.RuleFields.UpdateGroupsFromSource, 1);
            });
            VNDataStore ds = session.DataStore(VNDataStore.DataStoreType.Config);
            // Each group is "External=Internal". For example, "Staff=Users" maps the source group
            // Staff to the local group Users. Each row's nID is one past the current maximum, read
            // again for every row.
            foreach (string group in groups)
                ds.ExecuteNonQuery("INSERT INTO tblImportMappedGroups (nID, nImportRuleID, tExternalName, tInternalName) VALUES ("
                    + (ds.GetTable("tblImportMappedGroups").GetMax("nID") + 1) + ", " + id + ", '" + group.Split('=')[0] + "', '" + group.Split('=')[1] + "')");
            return id;
        }

        /// <summary>
        /// Removes the rule's group mappings and then the rule itself. It also deletes the assets
        /// the rule made plus the SN-200 asset of the device test. Last, it deletes the users with
        /// external IDs starting e-00, and the user name the matching test creates.
        /// </summary>
        internal static void Cleanup(MqCensusSessionCore session, int rule)
        {
            session.DataStore(VNDataStore.DataStoreType.Config).ExecuteNonQuery("DELETE FROM tblImportMappedGroups WHERE nImportRuleID = " + rule);
            RecordImporterTests.DeleteRule(session, rule);
            RecordImporterTests.DeleteWhere(session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule + " OR SerialNumber = 'SN-200'");
            RecordImporterTests.DeleteWhere(session, VNProject.ProjTemplate.Users, "ExternalID LIKE 'e-00%' OR UserName = 'bo.lin@contoso.test'");
        }

        /// <summary>
        /// One run imports three group members and the devices of both sources. User e-001 gets the
        /// Users group through the Staff mapping, and devices md-1 and md-3 are allocated to users
        /// e-001 and e-002. SyncAll returns true when the run completes.
        /// </summary>
        [Fact]
        public void AzureImporter_SyncAll_ImportsGroupMembersAsUsers_AndIntuneAndEntraDevicesAsAssets_OverPages()
        {
            int rule = AddAzureRule(_session, "Users;Computers;Entra Devices", "app-secret", "Staff=Users");
            RecordImporterTests.AddMappings(_session, rule, "CompanyName=" + UserAccount.DtsFields.Supervisor.ID);
            try
            {
                Assert.True(new AzureImporter(_session).SyncAll());

                UserAccount ann = _session.UserAccounts.FirstWithExternalID("e-001");
                Assert.Equal("Ray", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
                Assert.Equal("ann.ray@contoso.test", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1));
                Assert.Equal("+1 555 0101", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Phone_1));
                Assert.Equal(new[] { "Users" }, ann.GetGroups());
                // The supervisor is the manager's display name.
                Assert.Equal("Ann Ray", _session.UserAccounts.FirstWithExternalID("e-002").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Supervisor));
                // Three members on pages of two.
                Assert.NotNull(_session.UserAccounts.FirstWithExternalID("e-003"));

                VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                // Four assets carry the rule's ID as IntegrationSource, drawn from Intune (md-
                // IDs) and Entra (dev-9).
                Assert.Equal(4, assets.Records.GetIDs("IntegrationSource = " + rule).Length);
                DtsRecord lab = assets.Records.GetRecordWithAnyKey("md-1", Asset.DtsFields.ExternalID.ID);
                Assert.Equal("SN-100", lab.GetFieldValueS(Asset.DtsFields.SerialNumber));
                Assert.Equal("Dell", lab.GetFieldValueS(Asset.DtsFields.Manufacturer));
                Assert.Equal(ann.ID, lab.GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
                Assert.Equal(_session.UserAccounts.FirstWithExternalID("e-002").ID,
                    assets.Records.GetRecordWithAnyKey("md-3", Asset.DtsFields.ExternalID.ID).GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
                // The Entra device dev-9 is looked up by its external ID, and its name is expected
                // as KIOSK-9.
                Assert.Equal("KIOSK-9", assets.Records.GetRecordWithAnyKey("dev-9", Asset.DtsFields.ExternalID.ID).GetFieldValueS(Asset.DtsFields.Name));
            }
            finally
            {
                Cleanup(_session, rule);
            }
        }

        /// <summary>
        /// Creates a user record directly in the users project and returns its ID; groups is stored
        /// as the text given.
        /// </summary>
        private int AddUser(string userName, string externalID, string email, string groups)
        {
            FieldValueCollection values = _session.Projects.GetUsersProject().FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, userName);
            values.Add(UserAccount.DtsFields.ExternalID, externalID);
            values.Add(UserAccount.DtsFields.Email_1, email);
            values.Add(UserAccount.DtsFields.Groups, groups);
            return _session.Projects.GetUsersProject().Records.Create(values);
        }

        /// <summary>
        /// The existing e-003 account is found by its external ID, and e-002 by the e-mail field
        /// the match setting names. Two of the source's three members are matched, so Total_Added
        /// is 1. The e-003 account's Teachers group is replaced by Users because the rule updates
        /// groups from the source.
        /// </summary>
        [Fact]
        public void AzureImporter_ImportUsers_MatchesByExternalIDThenEmail_AndResyncsTheGroupsFromTheSource()
        {
            int byID = AddUser("cy.old", "e-003", "", "Teachers");
            int byMail = AddUser("bo.lin@contoso.test", "", "bo.lin@contoso.test", "");
            int rule = AddAzureRule(_session, "Users", "app-secret", "Staff=Users");
            // Accounts not yet linked are matched by the users' field the setting names.
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            // Sets the global CensusUserImportMatch field to [Email_1]; finally sets it back to
            // empty so later tests do not match users by e-mail.
            global.UpdateField(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Fields.GetField("CensusUserImportMatch", false).ID, "[Email_1]");
            try
            {
                new AzureImporter(_session).SyncAll();

                Assert.Equal(byID, _session.UserAccounts.FirstWithExternalID("e-003").ID);
                Assert.Equal(byMail, _session.UserAccounts.FirstWithExternalID("e-002").ID);
                Assert.Equal(new[] { "Users" }, new UserAccount(_session, byID).GetGroups());
                Assert.Equal(1, new ImportRule(_session, rule).DtsRecord.GetFieldValueL(ImportRule.RuleFields.Total_Added));
            }
            finally
            {
                global.UpdateField(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Fields.GetField("CensusUserImportMatch", false).ID, "");
                Cleanup(_session, rule);
            }
        }

        /// <summary>
        /// The pre-made SN-200 computer has no external ID, so md-2 is linked to it by serial
        /// number. The second run must find md-1 by the external ID the first run set, leaving
        /// three md- assets rather than more.
        /// </summary>
        [Fact]
        public void AzureIntuneDevice_MatchesAssetsByExternalIDThenSerialNumber()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            FieldValueCollection values = assets.FieldValuesToSave();
            values.Add(Asset.DtsFields.SerialNumber, "SN-200");
            values.Add(Asset.DtsFields.AssetType, (int)MqUtilsNET.Basic.AssetTypes.Computer);
            int bySerial = assets.Records.Create(values);
            int rule = AddAzureRule(_session, "Computers");
            try
            {
                new AzureImporter(_session).SyncAll();
                int byID = assets.Records.GetRecordWithAnyKey("md-1", Asset.DtsFields.ExternalID.ID).ID;
                new AzureImporter(_session).SyncAll();

                Assert.Equal(bySerial, assets.Records.GetRecordWithAnyKey("md-2", Asset.DtsFields.ExternalID.ID).ID);
                Assert.Equal(byID, assets.Records.GetRecordWithAnyKey("md-1", Asset.DtsFields.ExternalID.ID).ID);
                Assert.Equal(3, assets.Records.GetIDs("ExternalID LIKE 'md-%'").Length);
            }
            finally
            {
                Cleanup(_session, rule);
            }
        }

        [Fact]
        public void AzureConnector_LogAllGroups_EndsWhenTheNextPageOfGroupsOrOfMembersCannotBeFetched()
        {
            // A Graph of one group of 100 members whose pages link to a next page that cannot be had.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Every answer links to a next page on port 1 of loopback, which the test relies on
            // being unreachable.
            string graphURL = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/", next = "\"@odata.nextLink\":\"http://127.0.0.1:1/v1.0/next\"";
            probe.Stop();
            HttpListener graph = new HttpListener();
            graph.Prefixes.Add(graphURL);
            graph.Start();
            // A members page of one hundred users, m0 to m99; like the group page, it ends with
            // the next link.
            string members = string.Join(",", Enumerable.Range(0, 100).Select(i => "{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"m" + i + "\"}"));
            // Answers requests on a background task until the listener closes. A path ending in
            // /members gets the member list; any other path gets the single group g-1.
            Task.Run(() =>
            {
                while (graph.IsListening)
                {
                    HttpListenerContext c = graph.GetContext();
                    byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"value\":[" + (c.Request.Url.AbsolutePath.EndsWith("/members") ? members : "{\"id\":\"g-1\",\"displayName\":\"Big\"}") + "]," + next + "}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            // The shared server's Graph URL is saved and put back in finally, because other tests
            // of this class need it.
            string standIn = Environment.GetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH");
            Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH", graphURL + "v1.0");
            int rule = AddAzureRule(_session, "Users");
            try
            {
                AzureConnector connector = new AzureConnector(new ImportRule(_session, rule));
                // Running the call on a task with a one-minute wait turns an endless paging loop
                // into a failed assertion instead of a hung test run.
                Assert.True(Task.Run(() => connector.LogAllGroups(new ImportRule(_session, rule))).Wait(TimeSpan.FromMinutes(1)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH", standIn);
                graph.Close();
                Cleanup(_session, rule);
            }
        }

        /// <summary>
        /// The login refuses wrong-secret. SyncAll still returns true, yet afterwards no user e-001
        /// and no asset of the rule exist.
        /// </summary>
        [Fact]
        public void AzureImporter_SyncAll_WithASecretTheLoginRefuses_ImportsNothing_AndReportsNoError()
        {
            int rule = AddAzureRule(_session, "Users;Computers", "wrong-secret", "Staff=Users");
            try
            {
                Assert.True(new AzureImporter(_session).SyncAll());

                Assert.Null(_session.UserAccounts.FirstWithExternalID("e-001"));
                Assert.Empty(_session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetIDs("IntegrationSource = " + rule));
            }
            finally
            {
                Cleanup(_session, rule);
            }
        }
    }
}
