using System;
using System.Web;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The token a browser carries for its logon to the views: the cookie VNToken (or the header of
    /// that name). Logons are rows of tblLogons in the license store (GlobalVariables LicConStr);
    /// one not used for TimeoutMinutes has expired.
    /// </summary>
    public static class SecurityToken
    {
        public const string NAME = "VNToken";
        public const string LICENSE_STORE = "Licenses_mdb";
        public static int TimeoutMinutes = 20;

        /// <summary>
        /// The request's token; a request without one gets a new token, which is also set as its
        /// cookie.
        /// </summary>
        public static string Get(HttpRequestBase request)
        {
            string token = request.Headers[NAME];
            if (String.IsNullOrEmpty(token))
                token = request.Cookies[NAME]?.Value;
            if (String.IsNullOrEmpty(token))
            {
                token = Guid.NewGuid().ToString("N");
                HttpContext.Current?.Response.Cookies.Add(new HttpCookie(NAME, token) { HttpOnly = true });
            }
            return token;
        }

        /// <summary>
        /// The license store, or null when LicConStr is not set.
        /// </summary>
        public static VNDataStore LicenseStore()
        {
            string conn = GlobalVariables.Get("LicConStr");
            return String.IsNullOrEmpty(conn) ? null : new VNDataStore(conn, LICENSE_STORE);
        }

        /// <summary>
        /// True when the request's token belongs to a logon used within the timeout; info then
        /// names its user.
        /// </summary>
        public static bool IsValidNotExpired(HttpRequestBase request, ExternalLogonInfo info)
        {
            DataRowOfToken row = Find(Get(request));
            if (row == null || (DateTime.Now - row.LastAccess).TotalMinutes > TimeoutMinutes)
                return false;
            info.UserName = row.LogonName;
            return true;
        }

        /// <summary>
        /// True when the request's token is held by a user other than userName (any case), who is
        /// then given in currentUser.
        /// </summary>
        public static bool IsInUseForDifferentUser(HttpRequestBase request, string userName, ref string currentUser)
        {
            DataRowOfToken row = Find(Get(request));
            if (row == null || String.Equals(row.LogonName, userName, StringComparison.OrdinalIgnoreCase))
                return false;
            currentUser = row.LogonName;
            return true;
        }

        private class DataRowOfToken
        {
            public string LogonName;
            public DateTime LastAccess;
        }

        /// <summary>
        /// The latest logon with the token, or null.
        /// </summary>
        private static DataRowOfToken Find(string token)
        {
            VNDataStore store = LicenseStore();
            if (store == null)
                throw new InvalidOperationException("SecurityToken: LicConStr is not set");
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblLogons");
            st.AddEqualCondition("tToken", token);
            st.Sort("nID", OrderDirection.Descending);
            VNDataRow row = store.GetRow(st);
            return row == null ? null : new DataRowOfToken { LogonName = row.Get("tLogonName"), LastAccess = row.GetD("dtLastAccess") };
        }

    }
}
