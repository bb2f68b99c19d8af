using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace MqCenCore
{
    /// <summary>
    /// The OAuth 2 tokens kept in a configuration item record (AccessToken, RefreshToken,
    /// ExpirationDate).
    /// </summary>
    public class Oauth2
    {
        private readonly int _configurationItemID;
        private readonly MqCensusSessionCore _session;
        private string _token;

        public Oauth2(int configurationItemID, MqCensusSessionCore session)
        {
            _configurationItemID = configurationItemID;
            _session = session;
        }

        /// <summary>
        /// Unless the stored access token is still valid and force is false, trades the record's
        /// RefreshToken at its mail client's token endpoint (MailClientID, MailSecret, TenantID on
        /// Microsoft's login, MicrosoftCloud.AuthorityHost) for a new access token, and keeps the
        /// new AccessToken, RefreshToken and ExpirationDate on the record.
        /// </summary>
        public void RefreshToken(DtsRecord record, bool force)
        {
            try
            {
                DtsRecord stored = record.Project.Records.GetRecord(record.ID, true);
                _token = stored.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
                if (!force && stored.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now)
                    return;
                NameValueCollection form = new NameValueCollection
                {
                    { "client_id", stored.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID) },
                    { "client_secret", stored.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret) },
                    { "grant_type", "refresh_token" },
                    { "refresh_token", stored.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken) }
                };
                string url = MicrosoftCloud.AuthorityHost + stored.GetFieldValueS(ConfigurationItem.DtsFields.TenantID) + "/oauth2/v2.0/token";
                using (WebClient client = new WebClient())
                {
                    JObject token = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(url, form)));
                    FieldValueCollection values = new FieldValueCollection(stored.Project);
                    values.Add(ConfigurationItem.DtsFields.AccessToken, (string)token["access_token"]);
                    values.Add(ConfigurationItem.DtsFields.ExpirationDate, DateTime.Now.AddSeconds((double?)token["expires_in"] ?? 0));
                    if (token["refresh_token"] != null)
                        values.Add(ConfigurationItem.DtsFields.RefreshToken, (string)token["refresh_token"]);
                    if (stored.Update(values))
                        _token = (string)token["access_token"];
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The access token: the one RefreshToken got or read, else the record's.
        /// </summary>
        public string GetToken()
        {
            if (_token == null)
                _token = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Records.GetRecord(_configurationItemID, true)?.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
            return _token;
        }
    }
}
