/*
 * Reads the SMTP server settings from the session's configuration settings when constructed,
 * filling host, port, login, SSL and TLS flags and an OAuth 2 access token. Static helpers tell
 * whether a host name belongs to a Google or Microsoft mail domain.
 */
using System;

using MqUtilsNET;
using Setting = MqCenCore.ConfigurationItemManager.Setting;

namespace MqCenCore
{
    /// <summary>
    /// The SMTP server the program sends its mail through, from the SMTP settings.
    /// </summary>
    public class SMTPSettings
    {
        public SMTPSettings(MqCensusSessionCore session)
        {
            LoadFromDB(session, true);
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableSsl { get; set; }
        public bool EnableTLS { get; set; }

        /// <summary>
        /// The OAuth 2 access token to log in with; empty for a password login.
        /// </summary>
        public string Oauth2 { get; set; }

        /// <summary>
        /// Reads the settings; the token is the AccessToken of the configuration item that
        /// SMTPOAuth2ConfigurationItem names.
        /// </summary>
        public void LoadFromDB(MqCensusSessionCore session, bool reload)
        {
            ConfigurationItemManager settings = session.Settings;
            Host = settings.GetSettingValue(Setting.SMTPHost);
            Port = settings.GetSettingValueL(Setting.SMTPPort);
            Username = settings.GetSettingValue(Setting.SMTPUsername);
            Password = settings.GetSettingValue(Setting.SMTPPassword);
            LoginDomain = settings.GetSettingValue(Setting.SMTPLoginDomain);
            // Only the yes value turns SSL on; any other or unset value leaves it off, and the
            // same holds for TLS below.
            EnableSsl = settings.GetSettingValueYN(Setting.SMTPEnableSsl) == YesNo.Values.yes;
            EnableTLS = settings.GetSettingValueYN(Setting.SMTPEnableTLS) == YesNo.Values.yes;
            int tokenRecord = settings.GetSettingValueL(Setting.SMTPOAuth2ConfigurationItem);
            // An ID of zero or less means no token record, so GetRecord is not called; then, or
            // when no record comes back, Oauth2 is empty.
            DtsRecord record = tokenRecord > 0 ? settings.GetRecord(tokenRecord) : null;
            Oauth2 = record == null ? "" : record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
        }

        public static bool IsGoogleEmail(string host)
        {
            return HostEndsWith(host, "gmail.com", "google.com", "googlemail.com");
        }

        public static bool IsMicrosoftEmail(string host)
        {
            return HostEndsWith(host, "office365.com", "outlook.com", "hotmail.com", "live.com");
        }

        private static bool HostEndsWith(string host, params string[] domains)
        {
            // A null host becomes empty, and trimming and lowercasing let " SMTP.Office365.com "
            // match office365.com.
            host = (host ?? "").Trim().ToLowerInvariant();
            // Matches a domain itself or any subdomain of it: smtp.gmail.com ends with
            // ".gmail.com", but notgmail.com does not, because the dot is required.
            return Array.Exists(domains, d => host == d || host.EndsWith("." + d));
        }
    }
}
