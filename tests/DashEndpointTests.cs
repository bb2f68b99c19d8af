/*
 * Runs the dashboard web app through the DashEndpointHost fixture and checks its pages and
 * Dashboard.asmx methods over HTTP, while it reads and writes the stored widget layout directly
 * through a trusted session. xUnit creates the host once for the class but builds a new test class
 * instance for each test, so each test gets its own HttpClient, cookie jar, session and options.
 * The Layout property connects the two sides: a test seeds it, makes a request, and then asserts
 * on what the server wrote back. Data tests create real asset records and delete them in a finally
 * block, so later tests do not see them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using MqCenCore;
using MqDBTools404;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The dashboard (006) served by the README's start command.
    /// </summary>
    public sealed class DashEndpointHost : WebAppHost
    {
        public DashEndpointHost() : base("DashEndpoint")
        {
        }
    }

    /// <summary>
    /// xUnit builds one instance of this class for each test, while the DashEndpointHost fixture is
    /// created once and shared by every test in the class.
    /// </summary>
    public class DashEndpointTests : IClassFixture<DashEndpointHost>
    {
        private readonly DashEndpointHost _host;
        /// <summary>
        /// The client does not follow redirects, so tests can assert on 3xx codes and Location
        /// headers. The cookie container carries the session cookie from one request to the next
        /// within a test, and KillSession depends on that.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly MqUserOptions _options;

        public DashEndpointTests(DashEndpointHost host)
        {
            _host = host;
            // This raises the timeout above HttpClient's 100-second default.
            _client.Timeout = TimeSpan.FromMinutes(2);
            // The test fails here if the trusted session cannot open, because _options reads and
            // writes through it.
            Assert.True(_session.OpenTrustedSession("MqService", ""));
            _options = new MqUserOptions(_session);
        }

        private HttpResponseMessage Get(string path)
        {
            // This blocks on .Result and returns the response unchecked, so callers can assert on
            // status codes other than 200.
            return _client.GetAsync(_host.Url + path).Result;
        }

        private string Post(string method, params string[] form)
        {
            // The form array is read as alternating name/value pairs. For example,
            // ("Provider","Census","QueryID","1") gives Provider=Census&QueryID=1. A single
            // trailing name is dropped by the integer division.
            FormUrlEncodedContent content = new FormUrlEncodedContent(Enumerable.Range(0, form.Length / 2)
                .Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1])));
            // Every call goes to Dashboard.asmx/<method> and must answer 200. The body is then
            // returned as text for the caller to parse as XML.
            HttpResponseMessage response = _client.PostAsync(_host.Url + "Dashboard.asmx/" + method, content).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// This reads and writes the layout string straight from the options store, without going
        /// through the web app. Its form is column1=ids&amp;column2=ids&amp;column3=ids.
        /// </summary>
        private string Layout
        {
            get { return _options.GetSettingValue(115, 1); }
            set { _options.SaveSettingValue(115, 1, value); }
        }

        [Fact]
        public void DashBoard_FirstVisit_WritesDefaultLayout_AndShowsWidgetsInColumns()
        {
            // An empty layout makes the page write its default layout, which the next assert reads
            // back.
            Layout = "";
            string html = Get("DashBoard.aspx").Content.ReadAsStringAsync().Result;
            Assert.Equal("column1=1&column2=15,17&column3=", Layout);
            string[] marks = { "data-column=\"1\"", "data-widget-id=\"1\"", "data-column=\"2\"", "data-widget-id=\"15\"",
                "data-widget-id=\"17\"", "data-column=\"3\"" };
            // Every marker must be found (index not -1), and the marker positions must already be
            // in ascending order. That proves each widget is rendered inside its column, in the
            // listed order.
            int[] at = marks.Select(m => html.IndexOf(m)).ToArray();
            Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), html);
            Assert.Contains("data-kind=\"bar\" data-project=\"VIEWID1\"", html);
        }

        [Fact]
        public void DataMethods_AnswerWithXmlBuiltFromRecords()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            // Creates two Lost assets and one In Stock asset, and keeps their IDs so the finally
            // block can delete them.
            int[] ids = new[] { Asset.StatusLifeCycle.Lost, Asset.StatusLifeCycle.Lost, Asset.StatusLifeCycle.In_Stock }.Select(s =>
            {
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Status, s);
                return assets.Records.Create(values);
            }).ToArray();
            // Flattens an XML answer: each Item becomes its child values joined by '/', and the
            // items are joined by ';'. For example, <Item><a>2</a><b>Lost</b></Item> gives
            // "2/Lost".
            Func<string, string> items = xml => String.Join(";", XElement.Parse(xml).Elements("Item")
                .Select(i => String.Join("/", i.Elements().Select(e => e.Value))));
            try
            {
                Assert.Equal("2", items(Post("GetCount", "Provider", "Census", "ProjectName", "VIEWID1", "QueryID", "1")));
                Assert.Equal("3", items(Post("GetData", "Provider", "Census", "ProjectName", "Assets", "QueryID", "0")));
                Assert.Equal("1/In Stock;2/Lost", items(Post("GetCountGroupBy", "Provider", "Census", "ProjectName", "VIEWID1",
                    "QueryID", "0", "GroupByFieldID", "15040")));
                // With TopRecordsLimit 1 and ShowOtherColumn true, only the largest group (2 Lost)
                // is kept by name, and the remaining record (1 In Stock) is folded into Other.
                Assert.Equal("2/Lost;1/Other", items(Post("GetCountGroupByTop", "Provider", "Census", "ProjectName", "VIEWID1",
                    "QueryID", "0", "GroupByFieldID", "15040", "TopRecordsLimit", "1", "ShowOtherColumn", "true")));
                // The total holds three records and the subset two, so 2/3 = 66.7% is expected as
                // 67.
                Assert.Equal("67", items(Post("GetPercentage", "Provider", "Census", "TotalProjectName", "VIEWID1", "TotalQueryID", "0",
                    "SubsetProjectName", "Assets", "SubsetQueryID", "1")));
            }
            finally
            {
                // Delete takes its error list by ref. Here null is passed and the result is not
                // checked.
                List<string> errors = null;
                assets.Records.Delete(ids, ref errors);
            }
        }

        [Fact]
        public void WidgetLibrary_ListsWidgets_WithAddRemoveAndRequired()
        {
            // Widget 1 is placed in column1, 15 in column2, and 17 is absent. The three asserts
            // below expect Required, Remove and Add for them in that order.
            Layout = "column1=1&column2=15&column3=";
            string html = Get("WidgetLibrary.aspx").Content.ReadAsStringAsync().Result;
            Assert.Contains("id='ControlWidget1' class='libWidgetButtonDisabled' value='Required'", html);
            Assert.Contains("id='ControlWidget15' class='libWidgetButtonUninstall' value='Remove'", html);
            Assert.Contains("id='ControlWidget17' class='libWidgetButtonInstall' value='Add'", html);
            Assert.True(html.IndexOf("Assets by Location") < html.IndexOf("Lost Assets"));
            // Every image the library page references must load, so each src captured by the regex
            // is fetched.
            foreach (System.Text.RegularExpressions.Match image in System.Text.RegularExpressions.Regex.Matches(html, "<img src='([^']+)'"))
                Assert.Equal(HttpStatusCode.OK, Get(image.Groups[1].Value).StatusCode);
        }

        [Fact]
        public void UpdateWidgets_AddsAndRemoves_AndUpdateWidgetLocations_SavesPositions()
        {
            Layout = "column1=1&column2=15,17&column3=";
            // After adding 16 and 18 and removing 17, the expected layout shows 18 placed in
            // column1 and 16 in column3.
            Post("UpdateWidgets", "AddWidgetIDs", "16,18", "RemoveWidgetIDs", "17");
            Assert.Equal("column1=1,18&column2=15&column3=16", Layout);
            // The posted settings string, including the new order 18,15 in column2, is expected to
            // be stored exactly as sent.
            Post("UpdateWidgetLocations", "SettingsString", "column1=1&column2=18,15&column3=16");
            Assert.Equal("column1=1&column2=18,15&column3=16", Layout);
        }

        [Fact]
        public void ViewRedirect_RedirectsToTheViewsURL()
        {
            HttpResponseMessage response = Get("viewredirect.aspx?ViewID=1&QueryID=1");
            // Because redirects are not followed, the 301 and its Location stay visible. A ViewID
            // that is not a number gives 404.
            Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
            Assert.Equal("/views/assets.aspx?QueryID=1", response.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.NotFound, Get("viewredirect.aspx?ViewID=x").StatusCode);
        }

        [Fact]
        public void KillSession_ClosesTheProxiedSessions()
        {
            // The dashboard is loaded first so that KillSession has sessions to close. The shared
            // cookie container keeps both requests in one web session.
            Get("DashBoard.aspx");
            Assert.Equal(HttpStatusCode.OK, Get("KillSession.aspx").StatusCode);
            Assert.Contains("WebSessionProxy: session closed", File.ReadAllText(_host.Log));
        }

        [Fact]
        public void WarmUp_Answers_AndLogsThatItRan()
        {
            // The page reports the account it runs under, which is expected to match the test
            // process's Environment.UserName.
            Assert.Equal("Dashboard running as " + Environment.UserName, Get("WarmUp.aspx").Content.ReadAsStringAsync().Result);
            Assert.Contains("WarmUp.aspx initiated", File.ReadAllText(_host.Log));
        }
    }
}
