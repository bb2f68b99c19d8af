/*
 * Issues and checks logon tokens against a licence data store. Index matches the caller code s
 * against a fixed value, then logs user UN into a view session and returns the token that the
 * logon leaves in LogonInfo. UpdateSessionStatus refreshes a session's timestamp once the
 * request's security token is valid and not expired. ValidateToken reports whether the request's
 * token is in use by another user. Each call builds the store anew from the "LicConStr" global
 * variable.
 */
using System;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class LogonController : Controller
    {        
        /// <summary>
        /// Returns an empty string when the caller code does not match, the store is unavailable,
        /// the logon fails or the logon leaves the token empty. Otherwise it returns the token.
        /// </summary>
        [AllowAnonymous]
        public string Index(string s, string UN)
        {
            String response = String.Empty;
            string code = String.Empty;

            if (!String.IsNullOrEmpty(s))
            {
                code = s;
            }

            if (code == "<CALLER_TOKEN>")
            {
                string userName = "";

                // A null or empty UN is passed on as an empty user name.
                if (!String.IsNullOrEmpty(UN))
                {
                    userName = UN;
                }

                response = AddLogonTokenEntry(userName);
            }
            else
            {
                MqEventLog.LogInformation("LogonController - Caller token doesn't match");
            }

            return response;
        }

        /// <summary>
        /// Int32.Parse throws on a missing or non-numeric sessionID. That happens before
        /// UpdateSessionExpiration's try block, so it is not logged here. Otherwise the reply is
        /// "True" or "False".
        /// </summary>
        [HttpGet]
        public string UpdateSessionStatus(string sessionID)
        {
            return UpdateSessionExpiration(Int32.Parse(sessionID)).ToString();
        }

        /// <summary>
        /// Returns "VNTrue" when the token is not held by another user, and otherwise that user's
        /// name. For example, a token held by "bob" returns "bob".
        /// </summary>
        [HttpGet]
        public string ValidateToken(string userName) 
        {
            MqEventLog.LogInformation("In validate token for " + userName);

            string response = ValidateTokenForUser(userName);
            if (response == "")
            {
                response = "VNTrue";
            }
            return response;
        }

        private String AddLogonTokenEntry(string logonUser)
        {
            String response = String.Empty;

            VNDataStore licDb = GetLicDB();

            if (licDb != null)
            {
                LogonInfo logonRequest = new LogonInfo();
                // The token is taken from the current request. After Logon succeeds, Token is read
                // back from the same object, so Logon may replace it.
                String requestToken = SecurityToken.Get(Request);
                logonRequest.LogonName = logonUser;
                logonRequest.Token = requestToken;

                ViewSessionMgr sessionMgr = new ViewSessionMgr();

                if (sessionMgr.Logon(licDb, logonRequest))
                {
                    string updatedToken = logonRequest.Token;

                    if (!String.IsNullOrEmpty(updatedToken))
                    {
                        response = updatedToken;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Token is empty");
                    }
                }
                else
                {
                    MqEventLog.LogWarning("LogonController.AddLogonTokenEntry - Failed to logon to the view session with " + logonUser);
                }
            }
            else
            {
                MqEventLog.LogWarning("LogonController.AddLogonTokenEntry - licDB is null");
            }

            return response;
        }

        private bool UpdateSessionExpiration(Int32 sessionID)
        {
            bool response = false;

            try
            {
                ExternalLogonInfo tokenInfo = new ExternalLogonInfo();

                if (SecurityToken.IsValidNotExpired(Request, tokenInfo))
                {
                    VNDataStore licDB = GetLicDB();

                    ViewSessionMgr sessionMgr = new ViewSessionMgr();

                    LogonInfo logonRequest = new LogonInfo();
                    // Only the ID is set, which selects the session whose timestamp is refreshed.
                    logonRequest.ID = sessionID;

                    if (sessionMgr.UpdateTimestamp(licDB, logonRequest))
                    {
                        response = true;
                    }

                }
                else
                {
                    MqEventLog.LogInformation("Token is not valid");
                }


            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }

            return response;
        }

        private string ValidateTokenForUser(string userName)
        {
            string response = "";

            try
            {
                string currentUser = "";

                // currentUser is filled through ref and returned only when the token belongs to a
                // different user.
                if (SecurityToken.IsInUseForDifferentUser(Request, userName, ref currentUser))
                {
                    response = currentUser;
                }
                else
                {
                    response = "";
                }

            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
                // This method rethrows after logging, unlike the other helpers, so the exception
                // reaches ValidateToken's caller.
                throw;
            }

            return response;
        }


        /// <summary>
        /// Returns null when "LicConStr" is empty or missing, so callers must test for null before
        /// use.
        /// </summary>
        private VNDataStore GetLicDB() 
        {
            VNDataStore licDB = null;

            string licConStr = GlobalVariables.Get("LicConStr");

            if (!String.IsNullOrEmpty(licConStr))
            {
                licDB = new VNDataStore(licConStr, "Licenses_mdb");
                MqEventLog.LogInformation("licConStr loaded");
            }
            else
            {
                MqEventLog.LogWarning("LogonController.GetLicDB, connection string is empty.");
            }

            return licDB;
        }
    }
}
