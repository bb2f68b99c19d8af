/*
 * Runs the OneRoster user import for each user import rule that is due. For each rule it first
 * gets an OAuth token using client-credentials Basic authentication, then hands that token to a
 * OneRosterImporter and records the rule's outcome. The token fetch and the import each run as a
 * task that the loop blocks on, so rules are processed one after another in list order. A single
 * try surrounds the whole loop, so an exception thrown outside those tasks also ends the remaining
 * rules.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class OneRosterConnector
    {
        /// <summary>
        /// Milliseconds for Task.Wait: 12 * 3,600,000 = 43,200,000 ms, which is twelve hours,
        /// applied separately to the token fetch and to the import.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_OR = 12 * 3600000;

        public OneRosterConnector()
        { }

        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("Start");
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.OneRoster, session);
                if (rules != null)
                {
                    // Only rules whose IsTimeToRun says they are due are kept. If none remain,
                    // nothing more is logged, unlike the null case below, which logs that there
                    // are no rules.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("Executing # rules: " + rules.Count);
                        session.Projects.GetUsersProject();
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation("Executing rule #: " + rule.ID);

                            UserImportRule userImportRuleDefinition = new UserImportRule(session, rule);

                            var authenticationTokenTask = GetAuthenticationToken(rule);
                            // If the token fetch does not finish within the wait, the rule is
                            // skipped without a log entry and without updating its last-run data.
                            if (authenticationTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                            {
                                var authToken = authenticationTokenTask.Result;
                                // The token is written to the log only as *** when present.
                                MqEventLog.LogInformation("authToken=" + (string.IsNullOrEmpty(authToken) ? "" : "***"));
                                // An empty token stops this rule here, before any importer is
                                // created, and the loop moves on to the next rule.
                                if (string.IsNullOrEmpty(authToken))
                                {
                                    rule.SetLastRunData(ImportRule.ImportStatus.Failed);
                                    continue;
                                }

                                var importer = new OneRosterImporter(userImportRuleDefinition, session, authToken);
                                var importerTask = importer.Import();

                                // Import logs its own exceptions instead of faulting its task, so
                                // completion within the wait is recorded as Success. A timeout
                                // only logs a warning and leaves the rule's last-run data
                                // unchanged.
                                if (importerTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                                {
                                    MqEventLog.LogInformation("Finished getting Users");
                                    rule.SetLastRunData(ImportRule.ImportStatus.Success);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("OneRosterConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("OneRosterConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Informational);
                }
                MqEventLog.LogInformation("End");
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Returns an empty string on any failure, and callers then record the rule's run as failed.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                string strResponse = "";
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;

                // The URL and client ID are logged as given, while the secret appears only as ***
                // when it is non-empty.
                MqEventLog.LogInformation(
                  "strURL=" + strURL + "; strClientID=" + strClientID + "; strClientSecret=" + (string.IsNullOrEmpty(strClientSecret) ? "" : "***"),
                  MqEventLog.EventLogLevel.Informational1);

                // Basic credentials are the Base64 of UTF-8 "clientID:secret". For example, ID a
                // and secret b give "a:b", which encodes as YTpi.
                var keyValuePair = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{strClientID}:{strClientSecret}"));
                var httpClient = new HttpClient
                {
                    BaseAddress = new Uri($"{strURL}/API/token/")
                };
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Basic {keyValuePair}");

                // The relative path has no leading slash, so it is resolved against the
                // BaseAddress ending in "/API/token/".
                var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                // This is a client-credentials grant sent as a form-encoded body; the client's
                // identity travels only in the Basic header.
                string content = "grant_type=client_credentials";
                request.Content = new StringContent(content, Encoding.UTF8, "application/x-www-form-urlencoded");

                var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                // On a non-success status strResponse stays empty, which deserializes to no token
                // object. Reading access_token then throws, and the catch returns the empty
                // string.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }

                var oAuthToken = JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse);

                return oAuthToken.access_token;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }
    }
}
