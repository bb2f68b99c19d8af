/*
 * Exercises the web service's controllers end to end over HTTP. A test logs on through
 * ViewSessionMgr, sends the token as a default request header, calls routes with GET or with a
 * JSON POST, and checks both the response text and the database through a trusted session. Some
 * tests write rows straight into definition tables through _def, and most remove what they add in
 * finally blocks or at the end. The helpers build on each other: Send issues the request, Text
 * also requires 200 OK and returns the body, and Plain removes two levels of escaping. ByIDList
 * and DropByIDList create and remove the layout and query used by the list and report tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using CyneZo;
using MqCenCore;
using MqDBTools404;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The web service (009) served by the README's start command.
    /// </summary>
    public sealed class ServiceCensusCoreHost : WebAppHost
    {
        public ServiceCensusCoreHost() : base("ServiceCensusCore")
        {
        }
    }

    /// <summary>
    /// One host is shared by the whole class, while each test instance gets its own client, header
    /// state and session.
    /// </summary>
    public class ServiceCensusCoreTests : IClassFixture<ServiceCensusCoreHost>
    {
        private readonly ServiceCensusCoreHost _host;
        /// <summary>
        /// Redirects are not followed so that tests can assert on the Location and status of each
        /// 3xx response.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly VNProject _assets;
        /// <summary>
        /// _def is used for direct SQL on definition tables such as views, layouts, reports and
        /// rules; _licenses holds the logons table that LogOn ages.
        /// </summary>
        private readonly VNDataStore _def = new VNDataStore(SQLServerManager.ConnectionString(""), "MqCenDef");
        private readonly VNDataStore _licenses = new VNDataStore(SQLServerManager.ConnectionString(""), SecurityToken.LICENSE_STORE);

        public ServiceCensusCoreTests(ServiceCensusCoreHost host)
        {
            _host = host;
            Assert.True(_session.OpenTrustedSession("MqService", ""));
            _assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
        }

        /// <summary>
        /// The token of a logon of the user (as the views' own logon page makes it), which the
        /// client then carries.
        /// </summary>
        private LogonInfo LogOn(string user, int minutesAgo = 0)
        {
            // Uses the same logon path as the views' own logon page, so the service sees an
            // ordinary logon row.
            LogonInfo info = new LogonInfo { LogonName = user };
            Assert.True(new ViewSessionMgr().Logon(_licenses, info));
            // Moves dtLastAccess back by minutesAgo; with the default 0 the logon counts as just
            // used, and with TimeoutMinutes + 1 it looks idle one minute past the timeout.
            _licenses.ExecuteNonQuery("UPDATE tblLogons SET dtLastAccess = DATE_SUB(NOW(), INTERVAL " + minutesAgo + " MINUTE) WHERE nID = " + info.ID);
            // Remove comes before Add because Add on an existing header appends a value, so a
            // second LogOn would otherwise send both tokens.
            _client.DefaultRequestHeaders.Remove(SecurityToken.NAME);
            _client.DefaultRequestHeaders.Add(SecurityToken.NAME, info.Token);
            return info;
        }

        private HttpResponseMessage Send(string path, string json = null)
        {
            // A null body means a GET; any JSON string is sent as a UTF-8 application/json POST.
            return json == null ? _client.GetAsync(_host.Url + path).Result
                : _client.PostAsync(_host.Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        private string Text(string path, string json = null)
        {
            HttpResponseMessage response = Send(path, json);
            // Text fails the test on any status other than 200, so checks for redirects and 401 go
            // through Send instead.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The response with JSON escapes undone (twice, for JSON carried inside JSON).
        /// </summary>
        private string Plain(string path, string json = null)
        {
            // Each Regex.Unescape pass removes one level of backslash escaping, so JSON text
            // nested as a string inside outer JSON can be matched as plain text.
            return Regex.Unescape(Regex.Unescape(Text(path, json)));
        }

        private int NewAsset(string serial, int status = (int)Asset.StatusLifeCycle.In_Stock)
        {
            // Status defaults to In_Stock; the caller gets the new record ID and must delete the
            // record itself.
            FieldValueCollection values = _assets.FieldValuesToSave();
            values.Add(Asset.DtsFields.SerialNumber, serial);
            values.Add(Asset.DtsFields.Status, status);
            return _assets.Records.Create(values);
        }

        [Fact]
        public void Logon_GivesATokenKeepsItAliveAndChecksIt()
        {
            // The token from TokenCreator must equal the one Logon/Index returns for ann.
            string token = Text("TokenCreator/Index");
            Assert.Equal(token, Text("Logon/Index", "{\"s\":\"<CALLER_TOKEN>\",\"UN\":\"ann\"}"));
            // ValidateToken's answer depends on the caller: here it names ann, and after LogOn
            // switches the header it answers VNTrue for the matching name and portal for a
            // different one.
            Assert.Equal("ann", Text("Logon/ValidateToken?userName=bob"));
            LogonInfo caller = LogOn("portal");
            // A wrong s value gets an empty body with status 200, not an error status.
            Assert.Equal("", Text("Logon/Index?s=wrong&UN=ann"));
            Assert.Equal("True", Text("Logon/UpdateSessionStatus?sessionID=" + caller.ID));
            Assert.Equal("VNTrue", Text("Logon/ValidateToken?userName=portal"));
            Assert.Equal("portal", Text("Logon/ValidateToken?userName=bob"));
        }

        [Fact]
        public void URLDispatcher_SendsADeepLinkToTheLogonsViewFolder()
        {
            LogOn("portal");
            // A known view becomes an absolute URL under connect/views with the view name in lower
            // case and the query string kept.
            HttpResponseMessage first = Send("URLDispatcher/Index?View=assets&RecID=5");
            Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
            Assert.Equal(_host.Url + "connect/views/assets.aspx?RecID=5", first.Headers.Location.ToString());
            // The view name is matched regardless of case, since Assets and assets must give the
            // same Location.
            Assert.Equal(first.Headers.Location, Send("URLDispatcher/Index?View=Assets&RecID=5").Headers.Location);
            Assert.Equal("connect2", Text("URLDispatcher/GetNextVD?username=portal"));
            // An unknown view goes back to the logon page with UD=1 and the view name, as a
            // relative Location.
            Assert.Equal("/connect/logon.asp?UD=1&View=None", Send("URLDispatcher/Index?View=None").Headers.Location.ToString());
        }

        [Fact]
        public void VNChoices_ValuesSQLIDsAndNamesOfAChoiceList()
        {
            // The token is removed to show that GetSQL answers without a logon; LogOn is called
            // only before the value routes.
            _client.DefaultRequestHeaders.Remove(SecurityToken.NAME);
            Assert.Equal("SELECT [nID], [tName] FROM [tblUserAccount_Category] ORDER BY [tName]", Text("VNChoices/GetSQL?Proj=8&FID=8004"));
            LogOn("portal");
            Assert.Contains("{\"ID\":2,\"Name\":\"Student\"", Text("VNChoices/GetValues?Proj=8&FID=8004"));
            Assert.Contains("\"tName\":\"Administrator\"", Text("VNChoices/GetValues_Simple?Proj=15&TBL=tblUserAccount_Category&DS=6"));
            // A table name that is not served gives an empty 200 body.
            Assert.Equal("", Text("VNChoices/GetValues_Simple?Proj=15&TBL=tblWebViews&DS=6"));
            Assert.Equal("3", Text("VNChoices/GetChoiceID?ProjID=8&FieldID=8004&ChoiceName=Staff"));
            Assert.Equal("Teacher", Text("VNChoices/GetChoiceName?ProjID=8&FieldID=8004&ChoiceID=4"));
        }

        [Fact]
        public void ViewIcon_RecordPicturesAndViewIcons()
        {
            LogOn("portal");
            // The temp file's path is stored as the user's picture, and GetImage must return the
            // file's contents.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "icon-bytes");
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, "pic-user");
            values.Add(UserAccount.DtsFields.DisplayPic, file);
            int id = users.Records.Create(values);
            // The icon row for view 1 is inserted directly and removed in finally.
            _def.ExecuteNonQuery("INSERT INTO tblViewIcons (nViewID, nTypeID, tPath) VALUES (1, 0, '/icons/assets.png')");
            try
            {
                Assert.Contains("\"Result\":true", Text("ViewIcon/Update?project=8&id=" + id));
                Assert.Equal("icon-bytes", Text("ViewIcon/GetImage?project=8&id=" + id));
                // An unknown record ID with View=1 falls back to a redirect to the view's icon,
                // cached for 90 days.
                HttpResponseMessage other = Send("ViewIcon/GetImage?project=8&id=999999&View=1");
                Assert.Equal("/icons/assets.png", other.Headers.Location.ToString());
                Assert.Equal(TimeSpan.FromDays(90), other.Headers.CacheControl.MaxAge);
                // GetIconRecs answers with semicolon-separated record IDs.
                Assert.Contains(id.ToString(), Text("ViewIcon/GetIconRecs?project=8").Split(';'));
                Assert.Equal("/icons/assets.png", Send("ViewIcon/GetImageNoCache?project=8&id=999999&View=1").Headers.Location.ToString());
                Assert.Equal("/icons/assets.png", Send("ViewIcon/GetStaticImage?project=15&View=1").Headers.Location.ToString());
            }
            finally
            {
                _def.ExecuteNonQuery("DELETE FROM tblViewIcons WHERE nViewID = 1");
                List<string> errors = new List<string>();
                users.Records.Delete(new[] { id }, ref errors);
                File.Delete(file);
            }
        }

        [Fact]
        public void Query_SavedQueriesAreListedCreatedChangedAndShared()
        {
            LogOn("portal");
            // Add answers with the new ID as a quoted string in Data, which the regex extracts.
            string added = Text("Query/Add?project=Assets", "{\"Name\":\"Lost ones\",\"IsGlobal\":true,\"ViewID\":1,\"Conditions\":[{\"FieldID\":15040,\"Operator\":\"=\",\"Value\":\"Lost\"}]}");
            int id = int.Parse(Regex.Match(added, "\"Data\":\"(\\d+)\"").Groups[1].Value);
            // The condition value Lost is stored as a choice ID in quotes, not as the choice name.
            Assert.Contains("[Status] = '4'", Plain("Query/Get?project=Assets&id=" + id));
            Assert.Equal("[Status] = '4'", new MqQueryEngine(_assets).GetQueryCondition(id));
            Assert.Contains("Lost ones", Text("Query/GetAll?project=Assets&id=1"));
            // Update replaces the conditions; the Like operator wraps the value in % on both
            // sides.
            Assert.Contains("\"Result\":true", Text("Query/Update?project=Assets&id=" + id, "{\"Conditions\":[{\"FieldID\":15036,\"Operator\":\"Like\",\"Value\":\"SN-\"}]}"));
            Assert.Contains("[SerialNumber] LIKE '%SN-%'", Plain("Query/Get?project=Assets&id=" + id));
            Assert.Contains("\"Result\":true", Text("Query/Rename?project=Assets&id=" + id + "&Name=Serials"));
            // Copy is expected to receive the next query ID, id + 1, so any other query created in
            // between fails this line.
            Assert.Contains("\"Data\":\"" + (id + 1), Text("Query/Copy?project=Assets&id=" + id + "&Name=Serials2"));
            Assert.Contains("Serials2", Text("Query/Get?project=Assets&id=" + (id + 1)));
            // Auditors is added as a security type choice so that GrantAccess has a group to name.
            _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Security_Type).ChoiceValues.AddChoiceToDB("Auditors");
            Assert.Contains("\"Result\":true", Text("Query/GrantAccess?project=Assets&id=" + id, "{\"Group\":\"Auditors\"}"));
            // Exactly one object security row for this query is expected after the grant.
            Assert.Equal(1, _def.ExecuteQuery("SELECT * FROM tblObjectSecurity WHERE nFeature = 3 AND nObjectID = " + id).Tables[0].Rows.Count);
            Assert.Contains("\"Result\":true", Text("Query/RevokeAccess?project=Assets&id=" + id, "{\"Group\":\"Auditors\"}"));
            // An unknown group gives Result false rather than an HTTP error.
            Assert.Contains("\"Result\":false", Text("Query/GrantAccess?project=Assets&id=" + id, "{\"Group\":\"NoSuchGroup\"}"));
            // Remove only takes the query off view 1's list; the Delete below still finds it.
            Assert.Contains("\"Result\":true", Text("Query/Remove?project=Assets&id=" + id, "{\"ViewID\":1}"));
            Assert.DoesNotContain("Serials", Text("Query/GetAll?project=Assets&id=1"));
            // Delete by GET is not routed, giving 404; the POSTs with an empty JSON object
            // succeed.
            Assert.Equal(HttpStatusCode.NotFound, Send("Query/Delete?project=Assets&id=" + id).StatusCode);
            Assert.Contains("\"Result\":true", Text("Query/Delete?project=Assets&id=" + id, "{}"));
            Assert.Contains("\"Result\":true", Text("Query/Delete?project=Assets&id=" + (id + 1), "{}"));
            // After deletion, Get answers with Result false.
            Assert.Contains("\"Result\":false", Text("Query/Get?project=Assets&id=" + id));
            _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Security_Type).ChoiceValues.RemoveChoice("Auditors");
        }

        [Fact]
        public void Query_AQueryWrittenAsSQLKeepsItsConditions()
        {
            LogOn("portal");
            // Query 1 is written as SQL, so it reports its conditions as unmodifiable.
            Assert.Contains("\"ConditionsCanBeModified\":false,\"ConditionsStr\":\"[Status] = 4\"", Plain("Query/Get?project=Assets&id=1"));
            // The update reports success, but the next line shows that the SQL condition was left
            // as it was.
            Assert.Contains("\"Result\":true", Text("Query/Update?project=Assets&id=1", "{\"IsGlobal\":true,\"Conditions\":[{\"FieldID\":15036,\"Value\":\"x\"}]}"));
            Assert.Equal("[Status] = 4", new MqQueryEngine(_assets).GetQueryCondition(1));
        }

        [Fact]
        public void Lists_OfAQueryAndOfARecordListField()
        {
            LogOn("portal");
            // Eight random hex characters keep serials unique across runs.
            string serial = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int asset = NewAsset(serial, (int)Asset.StatusLifeCycle.Lost);
            VNQuery query = ByIDList();
            // Ties field 15036 to the By ID query and layout 90, so GetListXML by FieldID and
            // DtsRecordID can resolve the list; the record ID then fills %1.
            _def.ExecuteNonQuery("INSERT INTO tblDtsFieldRecordLists (nFieldID, nSourceProjectID, nQueryID, nLayoutID) VALUES (15036, 15, " + query.ID + ", 90)");
            // Starts at 0 so the finally block's delete call has a value even if Add never ran.
            int lost = 0;
            try
            {
                // Query 1, whose condition is [Status] = 4, must list this Lost asset through
                // layout 90.
                Assert.Contains("\"SerialNumber\":\"" + serial + "\"", Text("ServiceCore/GetList?project=Assets&QueryID=1&LayoutID=90"));
                // Each list entry is a Rec element with the record's ID and view URL, holding one
                // F element per layout field.
                string rec = "<Rec ID=\"" + asset + "\" URL=\"/views/assets.aspx?RecID=" + asset + "\"><F N=\"SerialNumber\">" + serial + "</F>";
                Assert.Contains(rec, Text("UIList/GetListXML?project=Assets", "{\"QueryID\":" + query.ID + ",\"LayoutID\":90,\"Params\":[{\"Val\":\"" + asset + "\"}]}"));
                Assert.Contains(rec, Text("UIList/GetListXML?project=Assets&FieldID=15036&DtsRecordID=" + asset));
                // A second, user-made Lost query must list the same asset both as JSON and as XML.
                lost = int.Parse(Regex.Match(Text("Query/Add?project=Assets", "{\"Name\":\"Lost\",\"IsGlobal\":true,\"Conditions\":[{\"FieldID\":15040,\"Value\":\"Lost\"}]}"), "\"Data\":\"(\\d+)\"").Groups[1].Value);
                Assert.Contains("\"SerialNumber\":\"" + serial + "\"", Text("ServiceCore/GetList?project=Assets&QueryID=" + lost + "&LayoutID=90"));
                Assert.Contains(rec, Text("UIList/GetListXML?project=Assets", "{\"QueryID\":" + lost + ",\"LayoutID\":90}"));
                Assert.Contains("GetListXML", Text("UIList/Index"));
            }
            finally
            {
                _def.ExecuteNonQuery("DELETE FROM tblDtsFieldRecordLists");
                Text("Query/Delete?project=Assets&id=" + lost, "{}");
                DropByIDList(query, asset);
            }
        }

        [Fact]
        public void Report_CSVExportAndReportSQL()
        {
            LogOn("portal");
            string serial = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int asset = NewAsset(serial);
            VNQuery query = ByIDList();
            // Report 7 ties the By ID query to layout 90; ID 8 has no row, so exporting it answers
            // "not a report".
            _def.ExecuteNonQuery("INSERT INTO tblReports (nID, nProjectID, tCaption, nQueryID, nLayoutID) VALUES (7, 15, 'One asset', " + query.ID + ", 90)");
            try
            {
                // CSV quotes every cell, ends rows with CRLF, and writes Status as its stored
                // value rather than the choice name.
                Assert.Equal("\"nID\",\"SerialNumber\",\"Status\"\r\n\"" + asset + "\",\"" + serial + "\",\"1\"\r\n",
                    Text("Report/Export?project=Assets&id=7", "{\"RptParams\":{\"Values\":[\"" + asset + "\"]}}"));
                // P1 replaces %1 in quotes, giving a WHERE clause on nID ordered by nID.
                Assert.Equal("SELECT [nID], [SerialNumber], [Status] FROM [tblDts] WHERE ([nID] = '" + asset + "') ORDER BY [nID] ASC", Text("Report/GetSQL?project=Assets&id=7&P1=" + asset));
                Assert.Contains("not a report", Text("Report/Export?project=Assets&id=8", "{}"));
            }
            finally
            {
                _def.ExecuteNonQuery("DELETE FROM tblReports");
                DropByIDList(query, asset);
            }
        }

        /// <summary>
        /// Layout 90 (serial number and status of assets) and a query of the asset whose ID is %1.
        /// </summary>
        private VNQuery ByIDList()
        {
            // tFields lists the layout's field IDs separated by commas.
            _def.ExecuteNonQuery("INSERT INTO tblListLayouts (nID, nProjectID, tFields) VALUES (90, 15, '15036,15040')");
            // The ID comes from IDGenerator for the query table in the asset store, and AddToDB
            // must succeed before the query is used.
            VNQuery query = new VNQuery { ID = IDGenerator.GetNextID(VNQueryCollection.TABLE, _assets.DataStore()), Name = "By ID" };
            query.ConditionExpressions.Append(new ConditionExpression { FieldID = Asset.DtsFields.ID.ID, Value = "%1" });
            Assert.True(query.AddToDB(_assets));
            return query;
        }

        private void DropByIDList(VNQuery query, int asset)
        {
            // Removes the layout row, the query and the asset, undoing ByIDList and the caller's
            // NewAsset.
            _def.ExecuteNonQuery("DELETE FROM tblListLayouts WHERE nID = 90");
            query.Delete();
            List<string> errors = new List<string>();
            _assets.Records.Delete(new[] { asset }, ref errors);
        }

        [Fact]
        public void RulesActions_TestsARulesActionsOnARecord()
        {
            LogOn("portal");
            int asset = NewAsset("SN-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Rule 3 gets two ordered actions, each setting a field to a given value.
            _def.ExecuteNonQuery("INSERT INTO tblRuleActions (nProjectID, nRuleID, nOrder, nFieldID, tValue) VALUES (15, 3, 1, 15024, 'Rule-set'), (15, 3, 2, 15040, 'Lost')");
            try
            {
                Assert.Contains("TestActionsOnRecord", Text("RulesActions/Index"));
                // TestActionsOnRecord answers 1 and applies both actions, which the record read
                // below confirms.
                Assert.Equal("1", Text("RulesActions/TestActionsOnRecord?BusinessRule.ProjectID=Assets&BusinessRule.RuleID=3&DtsRecordID=" + asset));
                DtsRecord record = _assets.Records.GetRecord(asset, true);
                Assert.Equal("Rule-set", record.GetFieldValueS(Asset.DtsFields.Model));
                Assert.Equal((int)Asset.StatusLifeCycle.Lost, record.GetFieldValueL(Asset.DtsFields.Status));
            }
            finally
            {
                _def.ExecuteNonQuery("DELETE FROM tblRuleActions");
                List<string> errors = new List<string>();
                _assets.Records.Delete(new[] { asset }, ref errors);
            }
        }

        [Fact]
        public void InTouch_BalancesFineTypesLocationsAndAPayment()
        {
            LogOn("portal");
            VNProject users = _session.Projects.GetUsersProject(), accounts = _session.Projects.Get(VNProject.ProjTemplate.Accounts);
            // The user gets location North, and the charge type choice must exist before the
            // charge record names it.
            int north = users.Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.AddChoiceToDB("North");
            accounts.Fields.GetField(VNAction.DtsFields.Charge_Type).ChoiceValues.AddChoiceToDB("Library fine");
            FieldValueCollection values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, "apisvc");
            values.Add(UserAccount.DtsFields.Location, north);
            int user = users.Records.Create(values);
            values = accounts.FieldValuesToSave();
            values.Add(MoneyTransaction.DtsFields.Transaction_Type, (int)MoneyTransaction.TransactionType.Charge);
            values.Add(MoneyTransaction.DtsFields.Charge_Type, "Library fine");
            values.Add(MoneyTransaction.DtsFields.User_ID, user);
            values.Add(MoneyTransaction.DtsFields.Amount, 10m);
            values.Add(MoneyTransaction.DtsFields.Balance, 10m);
            int fine = accounts.Records.Create(values);
            List<string> errors = new List<string>();
            try
            {
                // Amounts are written with four decimals.
                Assert.Contains("{\"id\":" + fine + ",\"userName\":\"apisvc\",\"location\":\"North\",\"chargeType\":\"Library fine\",\"amount\":10.0000,\"balance\":10.0000", Text("InTouch/Get"));
                Assert.Contains("\"name\":\"Library fine\"", Text("InTouch/Items"));
                Assert.Contains("{\"id\":" + north + ",\"name\":\"North\"}", Text("InTouch/Locations"));
                // A payment of 4 leaves a balance of 6; a zero payment also answers True but
                // creates no second related transaction, as the Single check shows.
                Assert.Equal("True", Text("InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":" + fine + ",\"amountPaid\":4,\"reference\":\"R1\"}]}"));
                Assert.Equal("True", Text("InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":" + fine + ",\"amountPaid\":0}]}"));
                // An unknown fine ID answers False.
                Assert.Equal("False", Text("InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":999999,\"amountPaid\":4}]}"));
                Assert.Equal(6m, accounts.Records.GetRecord(fine, true).GetFieldValueC(MoneyTransaction.DtsFields.Balance));
                Assert.Single(accounts.Records.GetIDs("[Related_Transaction] = " + fine));
            }
            finally
            {
                users.Records.Delete(new[] { user }, ref errors);
                // Deletes every row in the accounts store, which removes both the charge and any
                // payment rows.
                accounts.DataStore().ExecuteNonQuery("DELETE FROM tblDts");
                users.Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.RemoveChoice(north);
                accounts.Fields.GetField(VNAction.DtsFields.Charge_Type).ChoiceValues.RemoveChoice("Library fine");
            }
        }

        [Fact]
        public void Records_FindGetAndUpdate()
        {
            LogOn("portal");
            int id = NewAsset("SN-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string serial = _assets.Records.GetRecord(id).GetFieldValueS(Asset.DtsFields.SerialNumber);
            // GetID searches the listed fields for MatchKey and returns the ID unquoted in Data.
            Assert.Contains("\"Data\":" + id, Text("ServiceCore/GetID?project=Assets", "{\"SearchInFields\":[15036],\"MatchKey\":\"" + serial + "\"}"));
            Assert.Contains(serial, Text("ServiceCore/FindFirst?project=Assets", "{\"MatchKey\":\"" + serial + "\"}"));
            Assert.Contains(serial, Text("ServiceCore/Get?project=Assets&id=" + id));
            Assert.Contains("\"nID\":" + id, Plain("ServiceCore/FindFirstUserInput?project=Assets&matchKey=" + serial));
            Assert.Contains("\"Result\":true", Text("ServiceCore/UpdateFields", "{\"ProjectID\":\"Assets\",\"RecordIDs\":[" + id + "],\"FieldValues\":[{\"FieldID\":15024,\"Value\":\"X1\"}]}"));
            Assert.Equal("X1", _assets.Records.GetRecord(id).GetFieldValueS(Asset.DtsFields.Model));
            // A value that is not a choice is rejected with a message naming it and the field.
            Assert.Contains("NoSuchStatus is not a choice of Status", Text("ServiceCore/UpdateFields", "{\"ProjectID\":\"Assets\",\"RecordIDs\":[" + id + "],\"FieldValues\":[{\"FieldID\":15040,\"Value\":\"NoSuchStatus\"}]}"));
        }

        [Fact]
        public void Records_AddCheckInAndDeleteBatch()
        {
            LogOn("portal");
            // Add answers with the new record's ID as bare text.
            int user = int.Parse(Text("ServiceCore/Add?project=Users", "{\"FieldValues\":[{\"FieldID\":8041,\"Value\":\"web-user\"}]}"));
            Assert.True(user > 0);
            string serial = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int asset = NewAsset(serial, (int)Asset.StatusLifeCycle.Deployed);
            Assert.Contains("CIO_CHECKED:" + serial, Text("ServiceCore/CIOMultiple", "{\"Project\":\"Assets\",\"CheckOption\":1,\"DoApply\":1,\"Values\":[\"" + serial + "\",\"none\"]}"));
            Assert.Contains("\"Result\":true", Text("ServiceCore/DeleteBatch", "{\"Project\":\"Assets\",\"RecordIDs\":[" + asset + "]}"));
            // One good ID and one unknown ID give Result false naming 999999, yet the good user is
            // still deleted.
            string failed = Text("ServiceCore/DeleteBatch", "{\"Project\":\"Users\",\"RecordIDs\":[" + user + ",999999]}");
            Assert.Contains("\"Result\":false", failed);
            Assert.Contains("999999", failed);
            Assert.Null(_session.Projects.GetUsersProject().Records.GetRecord(user));
        }

        [Fact]
        public void Records_FindByLocationAndAgentData()
        {
            LogOn("portal");
            int lab = _assets.Fields.GetField(Asset.DtsFields.Location).ChoiceValues.AddChoiceToDB("Lab");
            string serial = "SN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int asset = NewAsset(serial);
            _assets.Records.GetRecord(asset).UpdateField(Asset.DtsFields.Location, lab);
            // View 1 gets field 15036 as searchable and an XML template whose [SerialNumber]
            // placeholder GetData fills in.
            _def.ExecuteNonQuery("INSERT INTO tblWebViewFields (nViewID, nFieldID, nOrder, bCanQueryBy) VALUES (1, 15036, 1, 1)");
            _def.ExecuteNonQuery("INSERT INTO tblWebViewAttributes (nViewID, tName, tValue) VALUES (1, 'XML_Template', '<a s=\"[SerialNumber]\"/>')");
            List<string> errors = new List<string>();
            try
            {
                Assert.Contains("\"IdCollection\":[" + asset + "]", Text("Resources/FindRecordsByLocation", "{\"ProjectName\":\"Assets\",\"Location\":\"Lab\"}"));
                // FindRecordsByLocation also stamps the found records' LastAudit with today's
                // date.
                Assert.Equal(DateTime.Today, _assets.Records.GetRecord(asset, true).GetFieldValueD(Asset.DtsFields.LastAudit).Date);
                // Leaving out Location answers with a message instead of an error status.
                Assert.Contains("Location is required.", Text("Resources/FindRecordsByLocation", "{\"ProjectName\":\"Assets\"}"));
                Assert.Equal("{\"numRecsFound\":1,\"id\":" + asset + ",\"xml\":\"<a s=\"" + serial + "\"/>\"}",
                    Plain("ServiceCore/GetData", "{\"ProjID\":\"Assets\",\"Srch\":\"" + serial + "\",\"SrchFlds\":[15036],\"ViewID\":1}"));
            }
            finally
            {
                _def.ExecuteNonQuery("DELETE FROM tblWebViewFields");
                _def.ExecuteNonQuery("DELETE FROM tblWebViewAttributes");
                _assets.Records.Delete(new[] { asset }, ref errors);
                _assets.Fields.GetField(Asset.DtsFields.Location).ChoiceValues.RemoveChoice(lab);
            }
        }

        [Fact]
        public void Records_AssetLifeCycleActions()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            int laptop = _assets.Fields.GetField(Asset.DtsFields.AssetTypeFull).ChoiceValues.AddChoiceToDB("Laptop");
            int accepted = NewAsset("SN-" + tag);
            // Setting UIDAcceptAsset to the tag lets AcceptAsset find this record without any
            // logon token.
            _assets.Records.GetRecord(accepted).UpdateField(Asset.DtsFields.UIDAcceptAsset, tag);
            _client.DefaultRequestHeaders.Remove(SecurityToken.NAME);
            Assert.Equal("/Good", Send("ServiceCore/AcceptAsset?RequestComplete=" + tag).Headers.Location.ToString());
            Assert.NotEqual(DateTime.MinValue, _assets.Records.GetRecord(accepted, true).GetFieldValueD(Asset.DtsFields.User_Confirmation));
            // The same tag a second time is sent to the error page, so each tag accepts only once.
            Assert.Equal("/connect/Error.html", Send("ServiceCore/AcceptAsset?RequestComplete=" + tag).Headers.Location.ToString());
            LogOn("portal");
            // UniqueFieldVals is split on newlines, creating one record per value that shares the
            // common field values.
            Assert.Contains("\"Result\":true", Text("ServiceCore/AddMultiple?project=Assets", "{\"CommonFieldVals\":[{\"FieldID\":15006,\"Value\":\"Laptop\"}],\"UniqueFields\":[15036],\"UniqueFieldVals\":\"A-" + tag + "\\nB-" + tag + "\"}"));
            // Without the common asset type, C- fails and is returned in FailedVals.
            Assert.Contains("\"FailedVals\":\"C-" + tag, Text("ServiceCore/AddMultiple?project=Assets", "{\"UniqueFields\":[15036],\"UniqueFieldVals\":\"C-" + tag + "\"}"));
            Assert.Contains("NoSuchStatus is not a choice of Status.\",\"FailedVals\":\"D-" + tag, Text("ServiceCore/AddMultiple?project=Assets", "{\"CommonFieldVals\":[{\"FieldID\":15006,\"Value\":\"Laptop\"},{\"FieldID\":15040,\"Value\":\"NoSuchStatus\"}],\"UniqueFields\":[15036],\"UniqueFieldVals\":\"D-" + tag + "\"}"));
            // LIKE '_-tag' matches a single-character prefix, so only the A- and B- records count,
            // giving 2.
            int[] added = _assets.Records.GetIDs("[SerialNumber] LIKE '_-" + tag + "'");
            Assert.Equal(2, added.Length);
            // The unknown serial is named in ErrorMessage while the known one is still processed;
            // added[0] is taken as the A- record.
            string bundled = Text("ServiceCore/AddListToContainer", "{\"CheckOption\":3,\"Values\":[\"A-" + tag + "\",\"none-" + tag + "\"]}");
            Assert.Contains("\"ErrorMessage\":\"none-" + tag, bundled);
            Assert.Equal(3, _assets.Records.GetRecord(added[0], true).GetFieldValueL(Asset.DtsFields.ToDoActions));
            // DeviceMonitor finds B- by serial and records the user and coordinates on it.
            Assert.Contains("\"Result\":true", Text("ServiceCore/DeviceMonitor", "{\"Device\":\"B-" + tag + "\",\"User\":\"ann\",\"LocationLatitude\":45.5,\"LocationLongitude\":-73.5}"));
            DtsRecord moved = _assets.Records.GetRecord(added[1], true);
            Assert.Equal("ann 45.5", moved.GetFieldValueS(Asset.DtsFields.Primary_User) + " " + moved.GetFieldValueC(Asset.DtsFields.Location_Latitude).ToString("0.0"));
            List<string> errors = new List<string>();
            // Also deletes any record whose serial begins with Container, which the container step
            // may create.
            _assets.Records.Delete(_assets.Records.GetIDs("[SerialNumber] LIKE '%" + tag + "%' OR [SerialNumber] LIKE 'Container %'").Concat(new[] { accepted }), ref errors);
            _assets.Fields.GetField(Asset.DtsFields.AssetTypeFull).ChoiceValues.RemoveChoice(laptop);
        }

        [Fact]
        public void GSuite_SyncAllAnswersAGetAndAConsentErrorIsShownAsText()
        {
            LogOn("portal");
            Assert.Contains("\"Result\":true", Text("GSuite/SyncAll"));
            // The error description arrives as Tom & Jerry and comes back HTML-encoded as text.
            Assert.Equal("Error: access_denied, Tom &amp; Jerry,", Text("AuthCallback/IndexAsync?error=access_denied&error_description=Tom+%26+Jerry"));
        }

        [Fact]
        public void Logon_AnExpiredTokenIsRefused()
        {
            // Aging the logon one minute past TimeoutMinutes makes the service refuse it with 401.
            LogonInfo caller = LogOn("portal", SecurityToken.TimeoutMinutes + 1);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("Logon/UpdateSessionStatus?sessionID=" + caller.ID).StatusCode);
            _client.DefaultRequestHeaders.Remove(SecurityToken.NAME);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("ServiceCore/GetID?project=Assets", "{}").StatusCode);
            // VNMathCalc answers without a token: 2.50 + 5 is formatted for en-US as 7.50.
            Assert.Equal("7.50", Text("VNMathCalc/APlusB_Curr?V1=2.50&V2=5&L=en-US"));
        }
    }
}
