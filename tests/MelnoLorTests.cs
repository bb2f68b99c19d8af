/*
 * These tests build a throwaway SQL Server source database for each test from a script and run the
 * export agent or its connectors against it. They then check the CSV, diff, range and log files
 * and the HTTP request the agent produces. Helpers write the connector configuration and rule XML
 * either to the test's temporary folder or to the folder of the assembly holding ESA, where a full
 * agent run reads them. The constructor must create the database and upload folder before any
 * helper runs. Dispose removes everything the helpers left, including files in that shared
 * assembly folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using CyneZo;
using MelnoLor;
using MqCenCore;
using MqDBTools404;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 005, the export agent, on a source database (SCCM views and discovery tables) made by the test.
    /// </summary>
    public class MelnoLorTests : IClassFixture<ProgramDatabases>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so the random eight-character suffix gives each
        /// test its own database; Dispose drops it.
        /// </summary>
        private readonly string _src = "test_src_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Holds the Output and upload folders of every run; Dispose deletes it with all its
        /// contents.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "melnolor_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Server-level store used only to create and drop the source database, which cannot be
        /// done through a store bound to that database.
        /// </summary>
        private readonly CMqDataStore _server = new CMqDataStore(SQLServerManager.ConnectionString(""));
        private readonly VNDataStore _source;

        public MelnoLorTests(ProgramDatabases databases)
        {
            // The program databases from the class fixture must exist before the source database
            // is built.
            Assert.True(databases.Created);
            _server.ExecuteNonQuery("CREATE DATABASE [" + _src + "]");
            _source = new VNDataStore(SQLServerManager.ConnectionString(_src), _src);
            // The script is split naively on semicolons with blank pieces skipped, so no statement
            // in it may contain a semicolon; a result of -1 is treated as a failed statement.
            foreach (string sql in File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "MelnoLorSource.sql")).Split(';').Where(s => s.Trim() != ""))
                Assert.NotEqual(-1, _source.ExecuteNonQuery(sql));
            // Rules in several tests name this folder as their upload target, so it must exist
            // before any export.
            Directory.CreateDirectory(Path.Combine(_dir, "upload"));
        }

        public void Dispose()
        {
            // Config asserts that no configuration is loaded yet, so these files from Esa and the
            // factory test must not outlive the test; File.Delete does not throw when a file is
            // absent.
            foreach (string f in new[] { ExtConnectorConfiguration.CONFIGURATION_FILE, ExtConnectorConfiguration.QUERY_RULES_FILE, "VNExportRulesARP.xml" })
                File.Delete(Path.Combine(ExeFolder, f));
            // IF EXISTS lets cleanup run even when the database is already gone.
            _server.ExecuteNonQuery("DROP DATABASE IF EXISTS [" + _src + "]");
            Directory.Delete(_dir, true);
        }

        private static string ExeFolder
        {
            // Esa and the factory test write configuration and rules into this folder.
            get { return Path.GetDirectoryName(typeof(ESA).Assembly.Location); }
        }

        /// <summary>
        /// Saves the connector folder's configuration (the settings dialog's save), with the output
        /// in the test's folder, and reads it back.
        /// </summary>
        private ExtConnectorConfiguration Config(string folder, string org = "", string url = "")
        {
            ExtConnectorConfiguration cfg = new ExtConnectorConfiguration(folder);
            // Saving into a folder that already holds a configuration fails here, which is why Esa
            // deletes the file first.
            Assert.False(cfg.Loaded);
            cfg.OutputPath = Path.Combine(_dir, "Output");
            cfg.Settings.Source.Name = _src;
            cfg.Settings.Source.WindowsAuthentication = true;
            cfg.Settings.OrganizationID = org;
            cfg.Settings.VIZORURL = url;
            cfg.SaveToFile();
            // A fresh instance is read from the saved file, so tests use the load path rather than
            // the in-memory object.
            return new ExtConnectorConfiguration(folder);
        }

        /// <summary>
        /// A rules file: each rule is output file, select, from, upload folder and maybe a filter field.
        /// </summary>
        private static DataTable Rules(string file, params string[][] rules)
        {
            // The fifth entry is optional; when it is absent the null child is skipped by LINQ to
            // XML, giving a Rule with four elements.
            new XElement("VNExportRules", rules.Select(r => new XElement("Rule", new XElement("tOutputBaseFile", r[0]),
                new XElement("tSQLSelect", r[1]), new XElement("tSQLFrom", r[2]), new XElement("tUploadServerFolder", r[3]),
                r.Length > 4 ? new XElement("tFilterField", r[4]) : null))).Save(file);
            // The table is loaded from the file's folder, not from the file path itself.
            return ExtSystemQueryRule.LoadQueryRules(Path.GetDirectoryName(file));
        }

        private DataTable Rules(params string[][] rules)
        {
            return Rules(Path.Combine(_dir, ExtConnectorConfiguration.QUERY_RULES_FILE), rules);
        }

        /// <summary>
        /// A run of the agent as its scheduled task starts it: ESA on its own folder, the connector
        /// folder, whose configuration and rules are these. Returns the run's log.
        /// </summary>
        private string Esa(string org, string url, params string[][] rules)
        {
            // Removes the previous configuration so Config's not-loaded check holds when one test
            // calls Esa twice.
            File.Delete(Path.Combine(ExeFolder, ExtConnectorConfiguration.CONFIGURATION_FILE));
            Config(ExeFolder, org, url);
            Rules(Path.Combine(ExeFolder, ExtConnectorConfiguration.QUERY_RULES_FILE), rules);
            // The current MQCEN_LOG value is kept so the finally block can restore it after the
            // run points the log at the test folder.
            string log = Path.Combine(_dir, "esa.log"), programLog = Environment.GetEnvironmentVariable("MQCEN_LOG");
            Environment.SetEnvironmentVariable("MQCEN_LOG", log);
            try
            {
                // Runs the agent the same way its scheduled task does, reading configuration and
                // rules from ExeFolder.
                new ESA().QueryAndTransfer();
                return File.ReadAllText(log);
            }
            finally
            {
                // Restored even when the run throws, so later tests and the program keep their own
                // log target.
                Environment.SetEnvironmentVariable("MQCEN_LOG", programLog);
            }
        }

        private GenericSQLQueryFilesExternalDataConnector Generic(string org, string url, params string[][] rules)
        {
            // Unlike Esa, this builds the connector in the test folder and runs nothing.
            return new GenericSQLQueryFilesExternalDataConnector(Config(_dir, org, url), Rules(rules));
        }

        private string Upload(string file)
        {
            return Path.Combine(_dir, "upload", file);
        }

        [Fact]
        public void ScheduledExport_WritesCsvAndAdoXmlDiffToTheUploadFolder()
        {
            string upload = Path.Combine(_dir, "upload");
            // Three rules: a CSV, a rule without an extension that yields diff and range files
            // keyed on tSID, and a CSV filtered on ProductName0.
            Esa("ORG", "", new[] { "Computers.csv", "Name0", "Systems", upload },
                new[] { "Computers", "ResourceID AS tSID, Name0", "Systems", upload },
                new[] { "Software.csv", "ProductName0", "v_GS_INSTALLED_SOFTWARE", upload, "ProductName0" });

            // Quoted, CRLF-separated CSV with an Organization column carrying ORG on every row.
            Assert.Equal("\"Name0\",\"Organization\"\r\n\"PC-1\",\"ORG\"\r\n\"PC-2\",\"ORG\"\r\n\"PC-3\",\"ORG\"\r\n", File.ReadAllText(Upload("Computers.csv")));
            // The filter field removes the Runtime rows while the Office rows remain.
            Assert.DoesNotContain("Runtime", File.ReadAllText(Upload("Software.csv")));
            Assert.Contains("Office", File.ReadAllText(Upload("Software.csv")));
            DataTable sent = MqUtilsNET.XML.XMLADOFileToDataSet(Upload("Computers_1-500.diff.xml")).Tables[0];
            // With organization ORG each tSID gets the suffix, so ResourceID 1 becomes 1_ORG.
            Assert.Equal(new[] { "1_ORG", "2_ORG", "3_ORG" }, sent.Rows.Cast<DataRow>().Select(r => (string)r["tSID"]));
            // Only the range file, the last data for the next diff, stays in Output; the exported
            // files go to upload.
            Assert.Equal(new[] { "Computers_1-500.range.xml" }, Directory.GetFiles(Path.Combine(_dir, "Output")).Select(Path.GetFileName));
        }

        [Fact]
        public void DiffExport_SendsOnlyRowsNewOrChangedSinceTheLastData()
        {
            // No organization is set, so tSIDs stay the bare ResourceIDs.
            var connector = Generic("", "", new[] { "Computers", "ResourceID AS tSID, Name0", "v_R_System", Path.Combine(_dir, "upload") });
            ExtSystemFileTx fileTx = new ExtSystemFileTx(connector.Configuration.Settings, connector.Configuration.OutputPath);
            // The file transfer is prepared once and shared by every export below.
            fileTx.Prepare();
            ExtSystemQueryRule rule = new ExtSystemQueryRule(connector);
            Assert.True(rule.Load(connector.QueryRules.Rows[0]));
            // Each call runs one export, collects tSIDs from all diff files in name order, then
            // empties upload so the next call sees only its own files.
            Func<string[]> exportDiff = () =>
            {
                new ESA_EntGrpQuery_DiffPerEntity_VarFiles(connector.Configuration.OutputPath, connector.Configuration.Settings).QueryAndTransfer(rule, connector.Source, fileTx, out string log);
                string[] sent = Directory.GetFiles(Path.Combine(_dir, "upload"), "*.diff.xml").OrderBy(f => f).SelectMany(f =>
                    MqUtilsNET.XML.XMLADOFileToDataSet(f).Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tSID"])).ToArray();
                Array.ForEach(Directory.GetFiles(Path.Combine(_dir, "upload")), File.Delete);
                return sent;
            };
            Assert.Equal(new[] { "1", "2", "3" }, exportDiff());
            _source.ExecuteNonQuery("UPDATE v_R_System SET Name0 = 'PC-2b' WHERE ResourceID = 2");
            _source.ExecuteNonQuery("INSERT INTO v_R_System VALUES (4, 'PC-4')");
            // Only the changed row 2 and the new row 4 differ from the last data.
            Assert.Equal(new[] { "2", "4" }, exportDiff());
            // An unchanged source produces no diff rows.
            Assert.Empty(exportDiff());

            // Past 500 rows a second range file is made; a row that moves to another range (here
            // 501, after row 1 is gone) is found in that range's LAST data and is not sent again.
            _source.ExecuteNonQuery("INSERT INTO v_R_System SELECT seq, 'PC' FROM seq_5_to_501");
            // Rows 5 to 501 are 497 new rows, all sent.
            Assert.Equal(497, exportDiff().Length);
            _source.ExecuteNonQuery("DELETE FROM v_R_System WHERE ResourceID = 1");
            Assert.Empty(exportDiff());
        }

        [Fact]
        public async Task FileHandOver_PostsToTheServer_WhenTheUploadFolderIsNoFolder_AndKeepsTheFileWithNoServer()
        {
            // The upload target is a relative path rather than a folder, so the agent treats it as
            // a path on the server URL.
            string[] rule = { "Computers.csv", "Name0", "Systems", "upload\\SCCM" };
            // With no server URL the log reports it and the CSV stays in Output.
            Assert.Contains("No server URL to post", Esa("", "", rule));
            // The upload path must not have been created as a local file.
            Assert.False(File.Exists("/upload/SCCM"));
            Assert.Contains("\"PC-3\"", File.ReadAllText(Path.Combine(_dir, "Output", "Computers.csv")));

            // Port 0 lets the OS pick a free port; the listener is stopped so HttpListener can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Waits for exactly one request on a worker thread and returns its method, path
                // and body.
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext ctx = server.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    ctx.Response.Close();
                    return ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body;
                });
                Esa("", url, rule);
                // WhenAny returns the delay task if no request arrives within ten seconds, failing
                // the test.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
                string request = await received;
                Assert.StartsWith("POST /upload/SCCM ", request);
                // The file travels as a multipart part named after the output file.
                Assert.Contains("filename=\"Computers.csv\"", request);
                Assert.Contains("\"PC-3\"", request);
                // After a successful post the output file is not kept.
                Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "Output")));
            }
        }

        [Fact]
        public void LastData_IsDeletedOnSaturdays()
        {
            var connector = Generic("", "", new[] { "Computers", "", "v_R_System", "" });
            string output = connector.Configuration.OutputPath;
            Directory.CreateDirectory(output);
            // Empty files stand in for last data of two rules, A and B.
            foreach (string f in new[] { "A_1-500.range.xml", "B_501-1000.range.xml", "A_1-500.diff.xml" })
                File.WriteAllText(Path.Combine(output, f), "");
            // Only files whose name starts with the given rule's name are removed; A's files stay.
            LastData.DeleteFiles(output, "B");
            Assert.Equal(new[] { "A_1-500.diff.xml", "A_1-500.range.xml" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(f => f));

            Assert.True(connector.OnBeforeQueryData(new ExtSystemFileTx(connector.Configuration.Settings, output)));
            // The range file is removed only when the test runs on a Saturday, so the expectation
            // follows the current day.
            Assert.Equal(DateTime.Now.DayOfWeek != DayOfWeek.Saturday, File.Exists(Path.Combine(output, "A_1-500.range.xml")));
            // The diff file survives on every day.
            Assert.True(File.Exists(Path.Combine(output, "A_1-500.diff.xml")));
        }

        [Fact]
        public void Factory_PicksTheConnectorFromTheRulesSource()
        {
            // With no configuration in ExeFolder the factory returns null.
            Assert.Null(SQLQueryFilesExternalDataConnectorFactory.GetDataConnector());
            Config(ExeFolder);
            Rules(Path.Combine(ExeFolder, "VNExportRulesARP.xml"), new[] { "ARP", "", "v_Add_Remove_Programs", "" });
            Type[] expected = { typeof(SCCMConnector), typeof(VecDiscoveryConnector), typeof(VecDiscoveryConnector), typeof(GenericSQLQueryFilesExternalDataConnector) };
            string[][] froms = { new[] { "v_R_System" }, new[] { "NODES" }, new[] { "v_R_System", "NODES" }, new[] { "v_Other" } };
            for (int i = 0; i < froms.Length; i++)
            {
                // Each pass overwrites the rules file: v_R_System alone gives the SCCM connector,
                // NODES with or without it gives discovery, anything else gives the generic
                // connector.
                Rules(Path.Combine(ExeFolder, ExtConnectorConfiguration.QUERY_RULES_FILE), froms[i].Select(f => new[] { "X", "", f, "" }).ToArray());
                ISQLQueryFilesExternalDataConnector connector = SQLQueryFilesExternalDataConnectorFactory.GetDataConnector();
                Assert.IsType(expected[i], connector);
                // The connector's source comes from the saved configuration's database name.
                Assert.Equal(_src, connector.Source.DatabaseName);
            }
        }

        [Fact]
        public void Sccm_TakesTheArpRules_WhenInstalledSoftwareHasFewerThan20Rows()
        {
            ExtConnectorConfiguration cfg = Config(_dir);
            Rules(Path.Combine(_dir, "VNExportRulesARP.xml"), new[] { "ARP", "", "v_Add_Remove_Programs", "" });
            DataTable rules = Rules(new[] { "Computers", "", "v_R_System", "" });
            // With the script's small installed-software table the SCCM connector swaps in the
            // rules from the ARP file.
            Assert.Equal("v_Add_Remove_Programs", new SCCMConnector(cfg, rules).QueryRules.Rows[0]["tSQLFrom"]);

            // After these 17 added rows the connector keeps the very table it was given.
            for (int i = 0; i < 17; i++)
                _source.ExecuteNonQuery("INSERT INTO v_GS_INSTALLED_SOFTWARE VALUES (3, 'App" + i + "')");
            Assert.Same(rules, new SCCMConnector(cfg, rules).QueryRules);
        }

        [Fact]
        public void DiscoveryUpkeep_RemovesDuplicateSerials_AddsColumns_AndAssignsOrganizations()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNDataStore users = session.GetUsersDataStore();
            int org = (int)ConsoleUser.UserSecurityType.Organization;
            // Three organizations are matched by abbreviation or network domain; the person row,
            // with security type 0, serves as a non-organization case.
            users.ExecuteNonQuery("INSERT INTO tblUser (nID, UserName, Security_Type, Abbreviation, Network_Domain) VALUES " +
                "(100, 'OrgA', " + org + ", 'ABCD', NULL), (101, 'OrgB', " + org + ", NULL, 'CORP'), (102, 'OrgC', " + org + ", NULL, 'EXAMPLE'), (103, 'Person', 0, NULL, 'EXAMPLE')");
            try
            {
                var connector = new VecDiscoveryConnector(Config(_dir), Rules(new[] { "Nodes", "", "NODES", "" }));
                // The discovery upkeep runs as part of OnBeforeQueryData.
                Assert.True(connector.OnBeforeQueryData(new ExtSystemFileTx(connector.Configuration.Settings, connector.Configuration.OutputPath)));

                Func<string, string> column = sql => String.Join(",", _source.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
                // Rows with duplicate serials are gone from HWMAIN, leaving one node per serial.
                Assert.Equal("PC-NEW,PC-B,PC-C", column("SELECT NODENAME FROM HWMAIN ORDER BY FKNODES"));
                // Nodes get the matching organization's nID as location; PC-NEW matches none and
                // stays empty.
                Assert.Equal("PC-B=100,PC-C=101,PC-D=102,PC-NEW=", column("SELECT CONCAT(NODENAME, '=', COALESCE(FKLOCATIONS, '')) FROM NODES ORDER BY NODENAME"));
                Assert.Equal("0", column("SELECT COUNT(*) FROM NODEPROP WHERE NODENAME = 'PC-OLD'"));
                // Both columns must have been added to PKGRPTDB.
                Assert.True(_source.GetTable("PKGRPTDB").FieldExists("ISPATCH") && _source.GetTable("PKGRPTDB").FieldExists("FKLOCATIONS"));
            }
            finally
            {
                // Runs even after a failed assertion so the inserted users do not leak into other
                // tests.
                users.ExecuteNonQuery("DELETE FROM tblUser WHERE nID >= 100");
            }
        }
    }
}
