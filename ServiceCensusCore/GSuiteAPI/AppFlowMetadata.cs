namespace GSuiteAPI
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Mvc;
    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Auth.OAuth2.Flows;
    using Google.Apis.Auth.OAuth2.Mvc;
    using Google.Apis.Auth.OAuth2.Requests;

    /// <summary>
    /// The OAuth flow of one Google integration (a configuration-item record): its client, the
    /// authorization and token servers (those of the integration's service URL, or Google's) and
    /// the scopes of the Directory and Drive calls, with its tokens kept by a GSuiteDataStore.
    /// </summary>
    public class AppFlowMetadata : FlowMetadata
    {
        /// <summary>
        /// The name of the parameter that carries the integration ID in the state's return URL.
        /// </summary>
        public const string STATE_INTEGRATION = "integration";

        private static readonly string[] Scopes =
        {
            "https://www.googleapis.com/auth/admin.directory.device.chromeos",
            "https://www.googleapis.com/auth/admin.directory.user",
            "https://www.googleapis.com/auth/admin.directory.group.readonly",
            "https://www.googleapis.com/auth/admin.directory.orgunit.readonly",
            "https://www.googleapis.com/auth/admin.directory.domain.readonly",
            "https://www.googleapis.com/auth/admin.directory.customer.readonly",
            "https://www.googleapis.com/auth/drive.file"
        };

        private readonly IAuthorizationCodeFlow _flow;

        public AppFlowMetadata(int integrationID, string clientID, string clientSecret, string serviceURL)
        {
            IntegrationID = integrationID;
            bool google = string.IsNullOrEmpty(serviceURL);
            _flow = new OfflineFlow(new AuthorizationCodeFlow.Initializer(google ? GoogleAuthConsts.OidcAuthorizationUrl : serviceURL + "auth", google ? GoogleAuthConsts.OidcTokenUrl : serviceURL + "token")
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = clientSecret },
                Scopes = Scopes,
                DataStore = new GSuiteDataStore(integrationID, "")
            });
        }

        public int IntegrationID { get; }

        public override string AuthCallback
        {
            get { return "/AuthCallback/IndexAsync"; }
        }

        /// <summary>
        /// The integration's user: the same for every controller, so the callback finds the
        /// token and state that the session opening kept.
        /// </summary>
        public override string GetUserId(Controller controller)
        {
            return "gsuite-" + IntegrationID;
        }

        public override IAuthorizationCodeFlow Flow
        {
            get { return _flow; }
        }

        /// <summary>
        /// The integration ID carried in the return URL of the "state" parameter of the query;
        /// 0 when there is none.
        /// </summary>
        public static int GetIntegrationIDFromState(string urlQuery)
        {
            string state = HttpUtility.ParseQueryString(urlQuery ?? "")["state"] ?? "";
            int query = state.IndexOf('?');
            int id;
            return query >= 0 && int.TryParse(HttpUtility.ParseQueryString(state.Substring(query))[STATE_INTEGRATION], out id) ? id : 0;
        }
    }

    /// <summary>
    /// A flow whose consent asks Google for a refresh token (offline access, consent shown again),
    /// so the integration's sessions can be opened later without the user.
    /// </summary>
    internal class OfflineFlow : AuthorizationCodeFlow
    {
        public OfflineFlow(Initializer initializer) : base(initializer)
        {
        }

        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
        {
            return new GoogleAuthorizationCodeRequestUrl(new Uri(AuthorizationServerUrl))
            {
                ClientId = ClientSecrets.ClientId,
                Scope = string.Join(" ", Scopes),
                RedirectUri = redirectUri,
                AccessType = "offline",
                Prompt = "consent"
            };
        }
    }

    /// <summary>
    /// The OAuth flows of the Google integrations, kept while the application runs.
    /// </summary>
    public static class AuthResources
    {
        public static List<AppFlowMetadata> GoogleAppFlowMetadataList { get; private set; }

        /// <summary>
        /// The integration's flow; made with the client and service URL given when there is none
        /// yet, or null when none is given.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationID, string clientID, string clientSecret, string serviceURL)
        {
            lock (typeof(AuthResources))
            {
                if (GoogleAppFlowMetadataList == null)
                {
                    GoogleAppFlowMetadataList = new List<AppFlowMetadata>();
                }
                AppFlowMetadata flow = GoogleAppFlowMetadataList.Find(f => f.IntegrationID == integrationID);
                if (flow == null && !string.IsNullOrEmpty(clientID))
                {
                    flow = new AppFlowMetadata(integrationID, clientID, clientSecret, serviceURL);
                    GoogleAppFlowMetadataList.Add(flow);
                }
                return flow;
            }
        }

        /// <summary>
        /// Drops the integration's flow, so the next session opening makes it again from the
        /// integration's record.
        /// </summary>
        public static void ClearFlowData(int integrationID)
        {
            lock (typeof(AuthResources))
            {
                GoogleAppFlowMetadataList?.RemoveAll(f => f.IntegrationID == integrationID);
            }
        }
    }
}
