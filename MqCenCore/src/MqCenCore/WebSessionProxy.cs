using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;

using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The core sessions of web requests. Each ASP.NET session keeps its own core session, opened
    /// on first use as the user that the service logon-info file names (VNLogonInfoFile).
    /// </summary>
    public static class WebSessionProxy
    {
        private const string KEY = "MqCenCore.WebSessionProxy:";

        /// <summary>
        /// The request's core session. A request without session state gets one for itself
        /// alone, which OnEndRequest closes. Throws when the logon user cannot be found.
        /// </summary>
        public static MqCensusSessionCore Get(HttpRequest request)
        {
            HttpContext context = HttpContext.Current;
            MqCensusSessionCore session = context.Items[KEY] as MqCensusSessionCore;
            if (session != null)
                return session;
            string logonFile = VNLogonInfoFile.GetServiceLogonInfoFile();
            HttpSessionState state = context.Session;
            session = state?[KEY + logonFile] as MqCensusSessionCore;
            if (session == null)
            {
                VNLogonInfoFile logon = new VNLogonInfoFile(logonFile);
                session = new MqCensusSessionCore();
                if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile))
                    throw new InvalidOperationException("WebSessionProxy: no session for user " + logon.User);
                MqEventLog.LogInformation("WebSessionProxy: session opened for " + logon.User);
                if (state != null)
                    state[KEY + logonFile] = session;
            }
            context.Items[KEY] = session;
            return session;
        }

        /// <summary>
        /// Ends the request's use of its core session: the ASP.NET session keeps it for the next
        /// request; one opened for this request alone is closed.
        /// </summary>
        public static void OnEndRequest(HttpRequest request)
        {
            HttpContext context = HttpContext.Current;
            MqCensusSessionCore session = context.Items[KEY] as MqCensusSessionCore;
            context.Items.Remove(KEY);
            if (session != null && context.Session == null)
                session.CloseSession();
        }

        /// <summary>
        /// Closes every core session kept in the ASP.NET session and forgets them.
        /// </summary>
        public static void CloseAll(HttpSessionState state)
        {
            foreach (string key in state.Keys.Cast<string>().Where(k => k.StartsWith(KEY)).ToList())
            {
                (state[key] as MqCensusSessionCore)?.CloseSession();
                state.Remove(key);
                MqEventLog.LogInformation("WebSessionProxy: session closed, " + key.Substring(KEY.Length));
            }
            HttpContext.Current?.Items.Remove(KEY);
        }
    }
}
