/*
 * Drives the web service's Microsoft sign-in routes over HTTP against a running
 * ServiceCensusCoreHost and a MicrosoftStandIn, then checks the results in the database through a
 * trusted MqCensusSessionCore session. MSAuthHost builds both hosts once for the whole test class
 * and disposes them together. Each test gets its own client, whose handler keeps cookies, returns
 * redirects instead of following them, and leaves certificate checks to the process-wide
 * ServicePointManager callback. Every test that adds a rule, user or configuration item deletes it
 * in a finally block, so later tests start from the same data.
 */
using System;
using System.Net;
using System.Net.Http;
using CyneZo;
using MqCenCore;
using MqDBTools404;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The web service (009) started after the Microsoft stand-in, so that it reaches the stand-in
    /// through the settings and trusts its certificate.
    /// </summary>
    public sealed class MSAuthHost : IDisposable
    {
        /// <summary>
        /// Field initialisers run in textual order, so this field must stay above Web for the
        /// MicrosoftStandIn to exist before the web service starts.
        /// </summary>
        public readonly MicrosoftStandIn Microsoft = new MicrosoftStandIn();
        public readonly ServiceCensusCoreHost Web = new ServiceCensusCoreHost();

        public void Dispose()
        {
            // Disposes in reverse order of creation, so the web service stops before the host it
            // calls.
            Web.Dispose();
            Microsoft.Dispose();
        }
    }

    /// <summary>
    /// xUnit shares one MSAuthHost across the class but builds a new instance per test, so cookies,
    /// client and session never carry over between tests.
    /// </summary>
    public class ServiceCensusCoreMSAuthTests : IClassFixture<MSAuthHost>
    {
        private readonly string _url;
        // The browser: it keeps cookies and trusts the stand-in's certificate as this process does.
        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly HttpClient _client;
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly VNProject _config;

        public ServiceCensusCoreMSAuthTests(MSAuthHost host)
        {
            _url = host.Web.Url;
            // Redirects are not followed so each test can read every hop's Location header. The
            // certificate callback defers to ServicePointManager, so the client accepts exactly
            // what the rest of the process accepts.
            _client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                CookieContainer = _cookies,
                ServerCertificateCustomValidationCallback = (m, cert, chain, errors) => ServicePointManager.ServerCertificateValidationCallback(m, cert, chain, errors)
            }) { Timeout = TimeSpan.FromMinutes(2) };
            Assert.True(_session.OpenTrustedSession("MqService", ""));
            // Rule, token and mail records live in the configuration item project, and the tests
            // read their stored fields back from here.
            _config = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
        }

        private HttpResponseMessage Get(string url)
        {
            // Blocks on the task, so each test runs its HTTP steps strictly one after another.
            return _client.GetAsync(url).Result;
        }

        [Fact]
        public void MSAuth_SyncAll_ImportsTheEntraUsersAndIntuneDevices()
        {
            // The rule ID is needed for Cleanup, which runs in finally even when an assertion
            // fails.
            int rule = RecordImporterAzureTests.AddAzureRule(_session, "Users;Computers", "app-secret", "Staff=Users");
            try
            {
                // The whole JSON body is compared, so any change in property order or message text
                // fails this line.
                Assert.Equal("{\"Result\":true,\"Redirect\":\"/\",\"Message\":\"Sync Done\"}", Get(_url + "MSAuth/SyncAll").Content.ReadAsStringAsync().Result);
                Assert.NotNull(_session.UserAccounts.FirstWithExternalID("e-003"));
                Assert.NotNull(_session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetRecordWithAnyKey("md-1", Asset.DtsFields.ExternalID.ID));
            }
            finally
            {
                RecordImporterAzureTests.Cleanup(_session, rule);
            }
        }

        [Fact]
        public void MSAuth_SetupAuthentication_KeepsAGraphAppTokenOnTheConfigurationItem()
        {
            int rule = RecordImporterAzureTests.AddAzureRule(_session, "Computers");
            try
            {
                // Location is relative here, so OriginalString is compared rather than
                // AbsoluteUri.
                HttpResponseMessage response = Get(_url + "MSAuth/SetupAuthentication/" + rule);
                Assert.Equal("/connect/Success.html", response.Headers.Location.OriginalString);
                DtsRecord record = _config.Records.GetRecord(rule);
                Assert.NotEqual("", record.GetFieldValueS(ConfigurationItem.DtsFields.Configuration));
                // Requiring more than 50 minutes of validity shows that a fresh token's lifetime
                // was stored, not just any timestamp.
                Assert.True(record.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now.AddMinutes(50));
            }
            finally
            {
                RecordImporterTests.DeleteRule(_session, rule);
            }
        }

        /// <summary>
        /// Sign-in as the identity the request comes with (here a logon to the views, by its
        /// cookie): the user it names gets a logon of its own, whose token the logon page is
        /// handed; signing out expires the identity's cookie.
        /// </summary>
        [Fact]
        public void MSAuth_SignIn_GivesTheSignedInUserALogonAndSignsOut()
        {
            FieldValueCollection values = _session.Projects.GetUsersProject().FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, "sso.user");
            // The user's record ID is kept so the finally block can delete exactly this row.
            int user = _session.Projects.GetUsersProject().Records.Create(values);
            try
            {
                Assert.Equal("False", Get(_url + "MSAuth/IsEnabled").Content.ReadAsStringAsync().Result);
                // Before any cookie is set, the request carries no identity and GetUser answers
                // 401.
                Assert.Equal(HttpStatusCode.Unauthorized, Get(_url + "MSAuth/GetUser").StatusCode);
                LogonInfo logon = new LogonInfo { LogonName = "sso.user" };
                // Logon fills logon.Token, and that token is then sent as a cookie named
                // SecurityToken.NAME on every request to the web URL.
                Assert.True(new ViewSessionMgr().Logon(new VNDataStore(SQLServerManager.ConnectionString(""), SecurityToken.LICENSE_STORE), logon));
                _cookies.Add(new Uri(_url), new Cookie(SecurityToken.NAME, logon.Token));
                Assert.Equal("sso.user", Get(_url + "MSAuth/GetUser").Content.ReadAsStringAsync().Result);
                // Here Location is absolute, so AbsoluteUri can be compared with the full _url
                // prefix.
                string signedIn = Get(_url + "MSAuth/GetIdentity").Headers.Location.AbsoluteUri;
                Assert.StartsWith(_url + "connect/logon.asp?VNToken=", signedIn);
                // The handed token differs from the cookie's, which shows that the sign-in made a
                // second logon instead of reusing the first.
                Assert.NotEqual(_url + "connect/logon.asp?VNToken=" + logon.Token, signedIn);
                Assert.Equal(HttpStatusCode.OK, Get(_url + "MSAuth/LogOut").StatusCode);
                // The same cookie container is still in use, so this 401 shows that LogOut's
                // response changed the stored cookie.
                Assert.Equal(HttpStatusCode.Unauthorized, Get(_url + "MSAuth/GetUser").StatusCode);
            }
            finally
            {
                RecordImporterTests.DeleteWhere(_session, VNProject.ProjTemplate.Users, "nID = " + user);
            }
        }

        /// <summary>
        /// The browser's round trip: the web service sends it to Microsoft's consent with a state,
        /// Microsoft sends it back to the public URL's connect/MSAuth/mail_step2/ (where the host
        /// serves the web service's root) with a code, and the tokens are kept for 007.
        /// </summary>
        [Fact]
        public void MSAuth_Mail_ConsentRoundTrip_KeepsTheTokensThatTheMailServiceReads()
        {
            // The global settings record points the service at the public URL and at the
            // configuration item that holds the SMTP token; both are cleared in finally.
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            int publicURL = _config.Fields.GetField("PublicURL", true).ID, smtpToken = _config.Fields.GetField("SMTPOAuth2ConfigurationItem", true).ID;
            FieldValueCollection values = _config.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.MailClientID, "mail-app");
            values.Add(ConfigurationItem.DtsFields.MailSecret, "mail-secret");
            values.Add(ConfigurationItem.DtsFields.TenantID, "contoso-tenant");
            int id = _config.Records.Create(values);
            try
            {
                // Both updates must succeed, because the consent flow builds its return address
                // from PublicURL and the mail service finds its record through smtpToken.
                Assert.True(global.UpdateField(publicURL, _url) && global.UpdateField(smtpToken, id.ToString()));
                Uri consent = Get(_url + "MSAuth/Mail/" + id).Headers.Location;
                // If MQCEN_MICROSOFT_LOGIN is unset, GetEnvironmentVariable returns null and the
                // expected prefix is only the tenant path.
                Assert.StartsWith(Environment.GetEnvironmentVariable("MQCEN_MICROSOFT_LOGIN") + "contoso-tenant/oauth2/v2.0/", consent.AbsoluteUri);
                // Following the consent URL on the Microsoft host returns the redirect back to the
                // web service, carrying a code.
                string back = Get(consent.AbsoluteUri).Headers.Location.AbsoluteUri;
                Assert.StartsWith(_url + "connect/MSAuth/mail_step2/?code=", back);
                // Replace maps the public address onto the local root, e.g. _url +
                // "connect/MSAuth/mail_step2/?code=…" becomes _url + "MSAuth/mail_step2/?code=…".
                Assert.Equal("/connect/Success.html", Get(back.Replace("/connect/", "/")).Headers.Location.OriginalString);

                DtsRecord record = _config.Records.GetRecord(id);
                Assert.NotEqual("", record.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken));
                Assert.True(record.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now.AddMinutes(50));
                // SMTPSettings must return the same access token that is stored on the record,
                // which ties the mail side to the record named by the global setting.
                string token = new SMTPSettings(_session).Oauth2;
                Assert.Equal(record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken), token);
                Assert.NotEqual("", token);
            }
            finally
            {
                // Passing null clears the settings so that later tests do not pick up this URL or
                // token record.
                global.UpdateField(publicURL, null);
                global.UpdateField(smtpToken, null);
                RecordImporterTests.DeleteRule(_session, id);
            }
        }
    }
}
