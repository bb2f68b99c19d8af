/*
 * Loads the user import rules for a session, gets an OAuth access token for each rule over HTTP,
 * and hands the rule and token to a PowerSchoolImporter that counts students, tests extensions or
 * imports users. The three public entry points share one flow: load the rules, fetch the users
 * project, loop over the rules, wait on the token task up to MAX_WAITING_IMPORT_USERS_FROM_PS,
 * then build the importer. Of the three, only ImportUsers filters rules by schedule, rejects an
 * empty token and records each rule's last-run status. GetAuthenticationToken is the shared token
 * step; when any step inside it throws, it logs the error and returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using CyneZo;

namespace RecordImporter
{
    public class PowerSchoolConnector
    {
        /// <summary>
        /// Shape of the token endpoint's JSON reply. The property names match the JSON keys, so
        /// Json.NET binds them by name; only access_token is read.
        /// </summary>
        class PowerSchoolOAuth
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }
        /// <summary>
        /// Timeout in milliseconds for Task.Wait: 43,200,000 ms is 12 hours. It bounds every token
        /// request and, in ImportUsers, the whole import of one rule.
        /// </summary>
        const int MAX_WAITING_IMPORT_USERS_FROM_PS = 43200000;

        public PowerSchoolConnector()
        {
        }

        /// <summary>
        /// Runs GetStudentCount with the caller's conditionsQuery for every user import rule,
        /// whether or not the rule is due. Being async void, it cannot be awaited by callers, so
        /// all errors are caught and logged here.
        /// </summary>
        public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - Start");

                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);
                // A null list is logged as FailureAudit below; an empty list falls through with
                // only the Start and End entries.
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        // The result is discarded; the call is made once, before the per-rule
                        // loop.
                        session.Projects.GetUsersProject();
                        foreach (ImportRule r in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount. Executing # rule: " + r.ID);

                            UserImportRule userImportRule = new UserImportRule(session, r);
                            var requestGetTokenTask = GetAuthenticationToken(r);
                            // Wait returns false on timeout without cancelling the request, and
                            // the rule is then skipped with no log entry. GetAuthenticationToken
                            // catches its own errors, so Result yields a string here, possibly
                            // empty, and an empty token still reaches the importer.
                            if (requestGetTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = requestGetTokenTask.Result;

                                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount authToken received=" + !string.IsNullOrEmpty(authToken));
                                PowerSchoolImporter importer = new PowerSchoolImporter(userImportRule, session, authToken);

                                await importer.GetStudentCount(conditionsQuery);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.FailureAudit);
                }

                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same rule loop as GetStudentsCount, but it logs the rule count and calls
        /// TestPowerSchoolExtensions on each importer.
        /// </summary>
        public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - Start");

                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: " + rules.Count);
                        session.Projects.GetUsersProject();
                        foreach (ImportRule r in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: " + r.ID);

                            UserImportRule userImportRule = new UserImportRule(session, r);
                            var requestGetTokenTask = GetAuthenticationToken(r);
                            if (requestGetTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = requestGetTokenTask.Result;

                                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions authToken received=" + !string.IsNullOrEmpty(authToken));
                                PowerSchoolImporter importer = new PowerSchoolImporter(userImportRule, session, authToken);

                                await importer.TestPowerSchoolExtensions();
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.FailureAudit);
                }

                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Scheduled import: only rules that are due run, and each finished run is stamped with
        /// SetLastRunData.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start");

                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);
                if (rules != null)
                {
                    // Filtering comes after the null check, so when no rule is due the method ends
                    // in the empty-count branch and writes no FailureAudit entry.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + rules.Count);
                        session.Projects.GetUsersProject();
                        foreach (ImportRule r in rules) {
                            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rule: " + r.ID);

                            UserImportRule userImportRule = new UserImportRule(session, r);
                            var requestGetTokenTask = GetAuthenticationToken(r);
                            if (requestGetTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = requestGetTokenTask.Result;

                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken received=" + !string.IsNullOrEmpty(authToken));
                                // A null or empty token marks the rule Failed and moves on to the
                                // next rule without building an importer.
                                if (string.IsNullOrEmpty(authToken))
                                {
                                    r.SetLastRunData(ImportRule.ImportStatus.Failed);
                                    continue;
                                }
                                // Only this import path sets SkipIfNoEmail; the count and test
                                // paths leave it at its default.
                                userImportRule.SkipIfNoEmail = true;
                                PowerSchoolImporter importer = new PowerSchoolImporter(userImportRule, session, authToken);

                                // Blocks for up to 12 hours. On timeout, only a warning is logged,
                                // no last-run status is written, and the import task keeps
                                // running. If the import faults, Wait throws and the outer catch
                                // ends the loop, so later rules do not run.
                                if (importer.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users");
                                    r.SetLastRunData(ImportRule.ImportStatus.Success);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.FailureAudit);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Performs an OAuth client-credentials exchange. It POSTs to oauth/access_token/ under
        /// rule.ServiceURL with Basic credentials and returns access_token from the JSON reply. For
        /// example, ID "a" and secret "b" give "a:b", which encodes to "YTpi".
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                var    strResponse = "";
                // The relative path is resolved against this base: a base ending in a slash keeps
                // its last path segment, and a base without one has it replaced by
                // oauth/access_token/.
                string url = rule.ServiceURL;
                string clientId = rule.ClientID;
                string clientSecret = rule.SecretKey;
                MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + url + "; strClientID=" + clientId + "; strClientSecret=***");

                //convert to base64 string for the request headers, must be in format clientId:clientSecret
                var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", clientId, clientSecret)));

                //create the client and request.  The /oauth/access_token/ is the specific endpoint for PowerSchool.
                HttpClient client = new HttpClient { BaseAddress = new Uri(url) };

                //set the header to Authorization: Basic {base64string}
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Basic {0}", data));

                //send the request
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                string bodyData = "grant_type=client_credentials";
                // The client-credentials grant is sent as a form-encoded body, not as JSON.
                request.Content = new StringContent(bodyData, Encoding.UTF8, "application/x-www-form-urlencoded");
                // ConfigureAwait(false) lets the rest of the method run off the caller's
                // synchronization context, since every caller blocks on this task with Wait.
                HttpResponseMessage httpResponse = await client.SendAsync(request).ConfigureAwait(false);

                //if the status code was correct read the response
                if (httpResponse.IsSuccessStatusCode)
                {
                    strResponse = await httpResponse.Content.ReadAsStringAsync();
                }
                // On a non-success status, strResponse stays empty. Json.NET returns null for it,
                // and reading access_token then throws, which the catch turns into "". A reply
                // with no access_token key returns null instead.
                PowerSchoolOAuth tokenResponse = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);
                return tokenResponse.access_token;
            }
            catch (Exception exc) {
                MqEventLog.LogError(exc);
                // ImportUsers records the rule's run as failed on an empty string; the count and
                // test passes still construct the importer with it.
                return "";
            }
        }

        /// <summary>
        /// Writes one log entry. The try/catch keeps any logging exception from reaching the
        /// caller.
        /// </summary>
        public void SyncCharges(MqCensusSessionCore session) {
            try
            {
                MqEventLog.LogInformation("SyncCharges");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a condition that Related_Money_Transaction is null and asks the project's record
        /// collection for the matching record IDs.
        /// </summary>
        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project) {
            int[] recordIds = null;
            try
            {
                DtsRecordCollection records = project.Records;
                SQLStatementBuilder wb = new SQLStatementBuilder();
                wb.AddCondition_IsNull("Related_Money_Transaction");
                recordIds = records.GetIDs(wb);

            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            // This is null, not an empty array, when the query throws, so callers must check for
            // null before using it.
            return recordIds;
        }
    }
}
