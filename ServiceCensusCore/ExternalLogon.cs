using System;
using System.Web;

using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// Signs a user whom an outside identity provider (Azure AD, Google) vouches for in to the
    /// program: a logon to the views (tblLogons of the license store) for the program user of that
    /// user name or e-mail, whose token the views' logon URL then carries. An account the provider
    /// describes (with its e-mail) is added, or brought up to date, first.
    /// </summary>
    public class ExternalLogon
    {
        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The views' logon page on the site the request came to.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority) + "/connect/logon.asp";
        }

        /// <summary>
        /// Logs on the user that info names (UserName, else UserAccount.Email), found among the
        /// users as user name or e-mail; redirectSuffix is then the query string that hands the
        /// logon's token (VNToken) to the logon page. False when no such user is found.
        /// </summary>
        public bool SignIn(ExternalLogonInfo info, out string redirectSuffix)
        {
            redirectSuffix = "";
            string name = String.IsNullOrEmpty(info.UserName) ? info.UserAccount.Email : info.UserName;
            if (String.IsNullOrEmpty(name))
                return false;
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile))
                return false;
            try
            {
                UserAccount user = session.UserAccounts.FirstWithLogonName(name) ?? session.UserAccounts.FirstWithEmail(name);
                UserAccountBase account = info.UserAccount;
                if (!String.IsNullOrEmpty(account.Email))
                {
                    FieldValueCollection values = session.Projects.GetUsersProject().FieldValuesToSave();
                    values.Add(UserAccount.DtsFields.Authentication, account.Authentication);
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
                }
                if (user == null)
                {
                    MqEventLog.LogWarning("ExternalLogon.SignIn: no user " + name);
                    return false;
                }
                LogonInfo logon = new LogonInfo { LogonName = user.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.UserName) };
                if (!new ViewSessionMgr(session).Logon(SecurityToken.LicenseStore(), logon))
                    return false;
                redirectSuffix = "?" + SecurityToken.NAME + "=" + HttpUtility.UrlEncode(logon.Token);
                return true;
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
