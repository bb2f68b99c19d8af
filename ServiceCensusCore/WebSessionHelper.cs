using System.Web;

using MqUtilsNET;

namespace ServiceCensusCore
{
    public static class WebSessionHelper
    {
        /// <summary>
        /// Writes the request (verb, URL, caller) to the log at the verbose level.
        /// </summary>
        public static void OnRequestLogVerbose(HttpRequestBase request)
        {
            MqEventLog.LogInformation(request.HttpMethod + " " + request.RawUrl + " from " + request.UserHostAddress, MqEventLog.EventLogLevel.Verbose);
        }
    }
}
