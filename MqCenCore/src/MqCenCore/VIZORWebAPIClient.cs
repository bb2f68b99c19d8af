using System;
using System.Net;

using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Calls the program's web service (009): its base URL is the environment variable
    /// MQCEN_WEB_API, by default http://localhost/connect/.
    /// </summary>
    public class VIZORWebAPIClient
    {
        private readonly MqCensusSessionCore _session;

        public VIZORWebAPIClient(MqCensusSessionCore session)
        {
            _session = session;
        }

        public static string BaseURL
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("MQCEN_WEB_API");
                url = string.IsNullOrEmpty(url) ? "http://localhost/connect/" : url;
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        /// <summary>
        /// Asks the web service to run the Microsoft (Entra/Intune) imports (MSAuth/SyncAll) and
        /// returns its answer; "" when the call failed.
        /// </summary>
        public string syncMS()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(BaseURL + "MSAuth/SyncAll");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }
    }
}
