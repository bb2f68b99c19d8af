namespace GSuiteAPI
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Mvc;
    using Google.Apis.Admin.Directory.directory_v1;
    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Auth.OAuth2.Web;
    using Google.Apis.Http;
    using Google.Apis.Services;
    using MqCenCore;
    using MqUtilsNET;
    using ServiceCensusCore.RequestResponseEntities;

    /// <summary>
    /// Opens the Google sessions of the integrations (import rules): the Directory service of each
    /// one opened, with the integration's stored token and at its service URL (or Google's).
    /// </summary>
    public class GSessionDispatcher
    {
        private const string ApplicationName = "ServiceCensusCore";
        private readonly MqCensusSessionCore _session;
        private readonly Dictionary<int, DirectoryService> _services = new Dictionary<int, DirectoryService>();

        public GSessionDispatcher(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Opens the integration's session for the controller's request: Result is true when a
        /// token is stored; otherwise Redirect is Google's consent page, which returns through
        /// AuthCallback to this request's URL with "reent=1&amp;" and the integration ID added.
        /// </summary>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
        {
            StandardResponse ret = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
            try
            {
                AppFlowMetadata flowData = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey, importRule.ServiceURL);
                Uri url = controller.Request.Url;
                string state = url + (url.Query == "" ? "?" : "&") + "reent=1&" + AppFlowMetadata.STATE_INTEGRATION + "=" + importRule.ID + "&";
                AuthorizationCodeWebApp.AuthResult result = await new AuthorizationCodeWebApp(flowData.Flow, new Uri(url, flowData.AuthCallback).ToString(), state)
                    .AuthorizeAsync(flowData.GetUserId(controller), CancellationToken.None).ConfigureAwait(false);
                if (result.Credential != null)
                {
                    _services[importRule.ID] = NewService(result.Credential, importRule);
                    ret = new StandardResponse() { Result = true, Redirect = "", Message = "" };
                }
                else
                {
                    ret.Redirect = result.RedirectUri;
                    ret.Message = "Google authorization needed.";
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Opens the integration's session from its stored token (refreshed when its access token
        /// has expired); false when there is none or Google refuses it.
        /// </summary>
        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient client, Uri uri)
        {
            bool opened = false;
            try
            {
                AppFlowMetadata flowData = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey, importRule.ServiceURL);
                AuthorizationCodeWebApp.AuthResult result = await new AuthorizationCodeWebApp(flowData.Flow, new Uri(uri, flowData.AuthCallback).ToString(), uri.ToString())
                    .AuthorizeAsync(flowData.GetUserId(null), CancellationToken.None).ConfigureAwait(false);
                UserCredential credential = result.Credential;
                if (credential != null && credential.Token.IsStale)
                {
                    opened = await credential.RefreshTokenAsync(CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    opened = credential != null;
                }
                if (opened)
                {
                    _services[importRule.ID] = NewService(credential, importRule);
                }
                else
                {
                    MqEventLog.LogWarning("No Google session for integration " + importRule.ID + ": it needs authorization (GSuite/SetupAuthentication).");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return opened;
        }

        /// <summary>
        /// The Directory service of the integration's opened session; null when none is open.
        /// </summary>
        public DirectoryService Get(int integrationID)
        {
            DirectoryService service;
            return _services.TryGetValue(integrationID, out service) ? service : null;
        }

        private static DirectoryService NewService(UserCredential credential, ImportRule importRule)
        {
            return new DirectoryService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = new ServiceURLInitializer(credential, importRule.ServiceURL),
                ApplicationName = ApplicationName,
                BaseUri = string.IsNullOrEmpty(importRule.ServiceURL) ? null : importRule.ServiceURL
            });
        }
    }

    /// <summary>
    /// The credential of an integration for the Google services made with it (Directory, and
    /// Drive, which reuses the Directory service's initializer): when the integration has a
    /// service URL, their requests to Google's API addresses go there instead.
    /// </summary>
    public class ServiceURLInitializer : IConfigurableHttpClientInitializer, IHttpExecuteInterceptor
    {
        private static readonly string[] GoogleAPIs = { "https://www.googleapis.com/", "https://admin.googleapis.com/" };
        private readonly UserCredential _credential;
        private readonly string _serviceURL;

        public ServiceURLInitializer(UserCredential credential, string serviceURL)
        {
            _credential = credential;
            _serviceURL = serviceURL;
        }

        public void Initialize(ConfigurableHttpClient httpClient)
        {
            _credential.Initialize(httpClient);
            if (!string.IsNullOrEmpty(_serviceURL))
            {
                httpClient.MessageHandler.AddExecuteInterceptor(this);
            }
        }

        public Task InterceptAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string url = request.RequestUri.ToString();
            string google = Array.Find(GoogleAPIs, u => url.StartsWith(u, StringComparison.OrdinalIgnoreCase));
            if (google != null)
            {
                request.RequestUri = new Uri(_serviceURL + url.Substring(google.Length));
            }
            return Task.FromResult(0);
        }
    }
}
