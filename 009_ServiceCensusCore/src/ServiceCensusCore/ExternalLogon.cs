using System;
using System.Web;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// Signs a user known to an outside identity provider (Google, Microsoft) in to the views: the
    /// user's account is added or brought up to date, and a logon to the views made for it.
    /// </summary>
    public class ExternalLogon
    {
        private const string LOGON_PAGE = "/connect/logon.asp";
        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The views' logon page on the host of the request.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority) + LOGON_PAGE;
        }

        /// <summary>
        /// Adds the account of the logon (or updates the one with its e-mail: names, outside ID,
        /// authentication, groups added) and logs it on to the views; redirectSuffix is the query
        /// that hands the logon page the new logon's token and user name. False when the logon
        /// names no user or a step fails.
        /// </summary>
        public bool SignIn(ExternalLogonInfo logonInfo, out string redirectSuffix)
        {
            redirectSuffix = "";
            bool ret = false;
            try
            {
                if (String.IsNullOrEmpty(logonInfo.UserName))
                {
                    return false;
                }
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile infoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(infoFile.User, infoFile.CenSessionFile))
                {
                    UserAccountBase account = logonInfo.UserAccount;
                    VNProject users = session.Projects.GetUsersProject();
                    FieldValueCollection values = users.FieldValuesToSave();
                    values.Add(UserAccount.DtsFields.Authentication, account.Authentication);
                    UserAccount user = session.UserAccounts.FirstWithEmail(account.Email);
                    UpdatableDtsRecord.UpdateResults result;
                    if (user == null)
                    {
                        account.AdditionalData = values;
                        user = session.UserAccounts.AccountManager.CreateUser(account, out result);
                    }
                    else
                    {
                        values.Add(UserAccount.DtsFields.First_Name, account.FirstName);
                        values.Add(UserAccount.DtsFields.Last_Name, account.LastName);
                        values.Add(UserAccount.DtsFields.ExternalID, account.ExternalID);
                        session.UserAccounts.AccountManager.UpdateUser(user, values, out result);
                        user.AddToGroups(account.Groups);
                    }
                    LogonInfo logon = new LogonInfo() { LogonName = logonInfo.UserName };
                    if (user != null && new ViewSessionMgr().Logon(new VNDataStore(GlobalVariables.Get("LicConStr"), SecurityToken.LICENSE_STORE), logon))
                    {
                        redirectSuffix = "?s=" + HttpUtility.UrlEncode(logon.Token) + "&UN=" + HttpUtility.UrlEncode(logonInfo.UserName);
                        ret = true;
                    }
                    session.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
    }
}
