using System;

using Azure.Identity;

namespace MqCenCore
{
    /// <summary>
    /// Where Microsoft's sign-in (the login authority) and Graph are reached: the environment
    /// variables MQCEN_MICROSOFT_LOGIN and MQCEN_MICROSOFT_GRAPH, by default Microsoft's public
    /// cloud.
    /// </summary>
    public static class MicrosoftCloud
    {
        /// <summary>
        /// The login authority host, e.g. https://login.microsoftonline.com/.
        /// </summary>
        public static Uri AuthorityHost
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("MQCEN_MICROSOFT_LOGIN");
                return string.IsNullOrEmpty(url) ? AzureAuthorityHosts.AzurePublicCloud : new Uri(url);
            }
        }

        /// <summary>
        /// Graph's base URL, e.g. https://graph.microsoft.com/v1.0.
        /// </summary>
        public static string GraphURL
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("MQCEN_MICROSOFT_GRAPH");
                return string.IsNullOrEmpty(url) ? "https://graph.microsoft.com/v1.0" : url;
            }
        }

        /// <summary>
        /// Client-secret credential options on the authority host; an authority other than
        /// Microsoft's public cloud is used as is, without asking Microsoft's instance discovery.
        /// </summary>
        public static ClientSecretCredentialOptions CredentialOptions()
        {
            Uri host = AuthorityHost;
            return new ClientSecretCredentialOptions
            {
                AuthorityHost = host,
                DisableInstanceDiscovery = host != AzureAuthorityHosts.AzurePublicCloud
            };
        }
    }
}
