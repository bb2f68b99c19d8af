/*
 * Tests the importers for spreadsheet files, JAMF, OneRoster and PowerSchool, and parts of the
 * shared import framework. Where a service is needed, they use a Servers.exe process on loopback
 * that answers from a JSON data file. Each test writes an import rule with AddRule, giving
 * mappings as "column=fieldID", default values and extra rule fields. It then drops files in the
 * rule's folder or points the rule at the server, runs one importer, and checks the created
 * records, the rule's status and log, or backup files. Tests remove their rules and records in
 * finally blocks. Files a test writes itself go under a temporary folder set as MQCEN_DATA, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneZo;
using MqCenCore;
using RecordImporter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The services' stand-in (stubs/Servers) on a free loopback port, serving tests/data/servers.json
    /// (or another data file of tests/data).
    /// </summary>
    public class StandInServers : IDisposable
    {
        /// <summary>
        /// The server process; it keeps serving while its standard input is open.
        /// </summary>
        private readonly System.Diagnostics.Process _process;

        /// <summary>
        /// Default data file for the class fixture shared by RecordImporterTests.
        /// </summary>
        public StandInServers() : this("servers.json")
        {
        }

        /// <summary>
        /// Picks a free port by listening on port 0 and stopping at once, then starts Servers.exe
        /// with the data file and that port.
        /// </summary>
        protected StandInServers(string dataFile)
        {
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Path.Combine drops the earlier parts when a later one is rooted. So an absolute
            // path, as the tests pass through DataServers, reaches the server unchanged, while a
            // plain name is read from the data folder beside the test assembly.
            _process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                "\"" + Path.Combine(dir, "Servers.exe") + "\" \"" + Path.Combine(dir, "data", dataFile) + "\" " + port)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Waits for the server's first output line, its sign that it is listening, before Url
            // is set.
            _process.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port + "/";
        }

        public string Url { get; }

        /// <summary>
        /// Closing standard input is the stop signal; the process is killed if it has not exited
        /// within 5 seconds.
        /// </summary>
        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000))
                _process.Kill();
        }
    }

    /// <summary>
    /// xUnit creates an instance for each test, so each test gets its own _data folder and
    /// MQCEN_DATA value, while the databases and the server are shared.
    /// </summary>
    public class RecordImporterTests : IClassFixture<ProgramDatabases>, IClassFixture<StandInServers>, IDisposable
    {
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        /// <summary>
        /// A unique path for each instance; the folder is created only by tests that write into it,
        /// hence the Exists check in Dispose.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "mqcen-data-" + Guid.NewGuid().ToString("N"));

        private readonly StandInServers _servers;

        public RecordImporterTests(ProgramDatabases databases, StandInServers servers)
        {
            _servers = servers;
            Assert.True(databases.Created);
            // Set for the test's lifetime and cleared in Dispose, so MQCEN_DATA names this test's
            // folder while the importers run.
            Environment.SetEnvironmentVariable("MQCEN_DATA", _data);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MQCEN_DATA", null);
            if (Directory.Exists(_data))
                Directory.Delete(_data, true);
        }

        /// <summary>
        /// An import rule record with its mappings ("column=fieldID", a leading * to create missing
        /// choices) and default values.
        /// </summary>
        internal static int AddRule(MqCensusSessionCore session, ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source,
            string[] mappings, Action<FieldValueCollection> more = null, Dictionary<int, string> defaults = null)
        {
            // The rule is a settings record named after its source (for example "Excel rule"),
            // enabled and set to run automatically. The more action adds source-specific fields
            // before Create, so the mappings and defaults written after it can be keyed to the new
            // record's ID.
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
            FieldValueCollection values = config.FieldValuesToSave();
            values.Add(ImportRule.RuleFields.Name, source + " rule");
            values.Add(ImportRule.RuleFields.Enabled, 1);
            values.Add(ImportRule.RuleFields.AutoRun, 1);
            values.Add(ImportRule.RuleFields.ImportEntity, (int)entity);
            values.Add(ConfigurationItem.DtsFields.SourceType, (int)source);
            more?.Invoke(values);
            int id = config.Records.Create(values);
            AddMappings(session, id, mappings);
            VNDataStore ds = session.DataStore(VNDataStore.DataStoreType.Config);
            // Each default pairs a field ID with its text, for example AssetType's ID with "2". A
            // null dictionary adds none. Each row's nID is one past the current maximum, read
            // again for every row.
            foreach (KeyValuePair<int, string> df in defaults ?? new Dictionary<int, string>())
                ds.ExecuteNonQuery("INSERT INTO tblImportDefaultValues (nID, nImportRuleID, nFieldID, tDefaultValue) VALUES ("
                    + (ds.GetTable("tblImportDefaultValues").GetMax("nID") + 1) + ", " + id + ", " + df.Key + ", '" + df.Value + "')");
            return id;
        }

        /// <summary>
        /// The leading * is stripped before splitting. So "*Company=57" gives column Company, field
        /// 57 and fCreateChoiceValIfMissing 1, while "Site=58" gives 0. Each mapping row is written
        /// with fDisabled 0.
        /// </summary>
        internal static void AddMappings(MqCensusSessionCore session, int rule, params string[] mappings)
        {
            VNDataStore ds = session.DataStore(VNDataStore.DataStoreType.Config);
            foreach (string mapping in mappings)
            {
                string[] parts = mapping.TrimStart('*').Split('=');
                ds.ExecuteNonQuery("INSERT INTO tblImportMappedFields (nID, nImportRuleID, tExternalFieldName, nFieldID, fCreateChoiceValIfMissing, fDisabled) VALUES ("
                    + (ds.GetTable("tblImportMappedFields").GetMax("nID") + 1) + ", " + rule + ", '" + parts[0] + "', " + parts[1] + ", " + (mapping.StartsWith("*") ? 1 : 0) + ", 0)");
            }
        }

        /// <summary>
        /// Removes the rule's field mappings and defaults, then the rule's own record;
        /// RecordImporterAzureTests.Cleanup removes a Microsoft rule's group mappings before
        /// calling this.
        /// </summary>
        internal static void DeleteRule(MqCensusSessionCore session, int id)
        {
            VNDataStore ds = session.DataStore(VNDataStore.DataStoreType.Config);
            ds.ExecuteNonQuery("DELETE FROM tblImportMappedFields WHERE nImportRuleID = " + id);
            ds.ExecuteNonQuery("DELETE FROM tblImportDefaultValues WHERE nImportRuleID = " + id);
            ds.ExecuteNonQuery("DELETE FROM tblDts WHERE nID = " + id);
        }

        /// <summary>
        /// Deletes the records of the project that match the SQL filter, by the IDs the filter
        /// selects.
        /// </summary>
        internal static void DeleteWhere(MqCensusSessionCore session, VNProject.ProjTemplate project, string where)
        {
            VNProject p = session.Projects.Get(project);
            List<string> errors = null;
            p.Records.Delete(p.Records.GetIDs(where), ref errors);
        }

        /// <summary>
        /// Writes a file into the rule's own import folder, the imports folder plus the rule ID,
        /// and returns that folder; CreateDirectory makes it when missing.
        /// </summary>
        private string DropFile(int ruleID, string name, string text)
        {
            string folder = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), ruleID.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            return folder;
        }

        /// <summary>
        /// Gives a field's ID as text for the "column=fieldID" mapping strings.
        /// </summary>
        private static string F(DeclaredDtsField field)
        {
            return field.ID.ToString();
        }

        /// <summary>
        /// The * mapping on Company lets the first row create its organization, and Site is matched
        /// to the North School location by short name. The second row's empty company and site
        /// leave those fields unset, and each imported user lands in the Users group. Three users
        /// are added. Each imported file is then renamed to a backup matching stem_*.ext.bak, so
        /// staff.csv is gone afterwards.
        /// </summary>
        [Fact]
        public void ExcelImporter_ImportUsers_CreatesUsersFromTheRuleFolderFile_ConvertsLocationAndOrganization_AndBacksUp()
        {
            // Creates the school location first, so the Site column has a location to match by its
            // short name.
            int loc = new VNLocation(_session, 0) { ShortName = "North School", Level = VNLocation.LevelEnum.School }.Add();
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel,
                new[] { "Login=" + F(UserAccount.DtsFields.UserName), "Emp=" + F(UserAccount.DtsFields.ExternalID_Excel),
                    "*Company=" + F(UserAccount.DtsFields.Organization), "Site=" + F(UserAccount.DtsFields.Location) });
            // Last_Name and Email_1 are mapped by their column names.
            string folder = DropFile(rule, "staff.csv", "Login,Emp,Last_Name,Email_1,Company,Site\nxl.kim,E1,Kim,kim@school.org,Acme Ltd,North School\nxl.lee,E2,Lee,lee@school.org,,\n");
            // A JSON file with the same columns as the CSV file; its row reuses the organization
            // and location of the first CSV row.
            DropFile(rule, "more.json", "[{\"Login\":\"xl.ng\",\"Emp\":\"E3\",\"Last_Name\":\"Ng\",\"Email_1\":\"\",\"Company\":\"Acme Ltd\",\"Site\":\"North School\"}]");
            try
            {
                new ExcelImporter(_session).ImportUsers(false);

                UserAccount kim = _session.UserAccounts.FirstWithExternalID_Excel("E1");
                Assert.Equal("xl.kim", kim.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.UserName));
                Assert.Equal("kim@school.org", kim.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1));
                Assert.Equal(loc, kim.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Location));
                Assert.Equal(_session.Organizations.Get("Acme Ltd").ID, kim.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Organization));
                Assert.Equal(new[] { "Users" }, kim.GetGroups());
                Assert.Equal("Lee", _session.UserAccounts.FirstWithExternalID_Excel("E2").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
                // The JSON file comes after the CSV file, so its organization already exists.
                DtsRecord ng = _session.UserAccounts.FirstWithExternalID_Excel("E3").DtsRecUser;
                Assert.Equal(loc, ng.GetFieldValueL(UserAccount.DtsFields.Location));
                Assert.Equal(kim.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Organization), ng.GetFieldValueL(UserAccount.DtsFields.Organization));
                Assert.Single(Directory.GetFiles(folder, "more_*.json.bak"));
                Assert.False(File.Exists(Path.Combine(folder, "staff.csv")));
                Assert.Single(Directory.GetFiles(folder, "staff_*.csv.bak"));
                ImportRule done = new ImportRule(_session, rule);
                Assert.Equal(3, done.DtsRecord.GetFieldValueL(ImportRule.RuleFields.Total_Added));
                // The rule's log must report the import once the files are done.
                Assert.Contains("was imported", done.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));

                // A second import updates the user, whose row names the organization that now exists.
                DropFile(rule, "again.csv", "Login,Emp,Last_Name,Email_1,Company,Site\nxl.kim,E1,Kim-Lee,kim@school.org,Acme Ltd,North School\n");
                // A file dropped after the first run is picked up by the next run and updates user
                // E1 instead of adding a new one.
                new ExcelImporter(_session).ImportUsers(true);
                Assert.Equal("Kim-Lee", _session.UserAccounts.FirstWithExternalID_Excel("E1").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID_Excel IN ('E1','E2','E3') OR Full_Name = 'Acme Ltd'");
            }
        }

        /// <summary>
        /// The file name has an upper-case .CSV extension, and the test expects it to be read all
        /// the same; ImportUsersFromFile returns true when the file is imported.
        /// </summary>
        [Fact]
        public void ExcelImporter_ImportUsersFromFile_ReadsAFileWithAnUpperCaseExtension()
        {
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel, new[] { "Emp=" + F(UserAccount.DtsFields.ExternalID_Excel) });
            string folder = DropFile(rule, "STAFF.CSV", "Emp,Last_Name\nE8,Upper\n");
            try
            {
                Assert.True(new ExcelImporter(_session).ImportUsersFromFile(Path.Combine(folder, "STAFF.CSV"), new UserImportRule(_session, new ImportRule(_session, rule))));
                Assert.Equal("Upper", _session.UserAccounts.FirstWithExternalID_Excel("E8").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID_Excel = 'E8'");
            }
        }
    
        /// <summary>
        /// An unlinked account holds the e-mail the match setting names. The first import finds no
        /// E7 account, so it links this one by e-mail and sets Park. The second import changes the
        /// e-mail, but the account is now found by E7, and no second E7 user appears.
        /// </summary>
        [Fact]
        public void UserImportRule_MatchesByExternalIDFirst_ThenAnUnlinkedAccountByTheMatchSetting()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            global.UpdateField(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Fields.GetField("CensusUserImportMatch", true).ID, "[Email_1]");
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection unlinked = UserValues("old.name");
            unlinked.Add(UserAccount.DtsFields.Email_1, "pat@school.org");
            int patID = users.Records.Create(unlinked);
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel,
                new[] { "Emp=" + F(UserAccount.DtsFields.ExternalID_Excel), "Mail=" + F(UserAccount.DtsFields.Email_1), "Last=" + F(UserAccount.DtsFields.Last_Name) });
            try
            {
                DropFile(rule, "a.csv", "Emp,Mail,Last\nE7,pat@school.org,Park\n");
                new ExcelImporter(_session).ImportUsers(false);
                Assert.Equal(patID, _session.UserAccounts.FirstWithExternalID_Excel("E7").ID);
                Assert.Equal("Park", new UserAccount(_session, patID).DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));

                // Now linked, the account is found by its external ID even with another e-mail.
                DropFile(rule, "b.csv", "Emp,Mail,Last\nE7,pat.park@school.org,Park-Lee\n");
                new ExcelImporter(_session).ImportUsers(true);
                Assert.Equal("Park-Lee", new UserAccount(_session, patID).DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
                Assert.Single(users.Records.GetIDs("ExternalID_Excel = 'E7'"));
            }
            finally
            {
                // Sets the match setting back to empty, so later user imports do not link accounts
                // by e-mail.
                global.UpdateField(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Fields.GetField("CensusUserImportMatch", true).ID, "");
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "nID = " + patID + " OR ExternalID_Excel = 'E7'");
            }
        }

        /// <summary>
        /// UniqueFields names the Serial column, and the test looks XA-1 up by ExternalID_Excel. So
        /// it expects the unique column's value to be stored as the asset's spreadsheet external
        /// ID. The type text Laptop becomes the AssetTypes value. Toaster matches no type, so only
        /// one asset carries the rule's ID.
        /// </summary>
        [Fact]
        public void ExcelImporter_ImportAssets_CreatesAssetsOfAKnownType_FromTheRuleFolderFile()
        {
            int rule = AddRule(_session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel,
                new[] { "Serial=" + F(Asset.DtsFields.SerialNumber), "Type=" + F(Asset.DtsFields.AssetType), "Device=" + F(Asset.DtsFields.Name) },
                v => v.Add(ImportRule.RuleFields.UniqueFields, "Serial"));
            // Model is mapped by its column name; a row of an unknown type is refused.
            string folder = DropFile(rule, "devices.csv", "Serial,Type,Device,Model\nXA-1,Laptop,Loaner 1,ThinkPad X1\nXA-2,Toaster,T,T1\n");
            try
            {
                new ExcelImporter(_session).ImportAssets(false);

                DtsRecord laptop = _session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetRecordWithAnyKey("XA-1", Asset.DtsFields.ExternalID_Excel.ID);
                Assert.Equal((int)MqUtilsNET.Basic.AssetTypes.Laptop, laptop.GetFieldValueL(Asset.DtsFields.AssetType));
                Assert.Equal("ThinkPad X1", laptop.GetFieldValueS(Asset.DtsFields.Model));
                Assert.Equal("Loaner 1", laptop.GetFieldValueS(Asset.DtsFields.Name));
                Assert.Equal(rule, laptop.GetFieldValueL(Asset.DtsFields.IntegrationSource));
                Assert.Single(_session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetIDs("IntegrationSource = " + rule));
                Assert.Single(Directory.GetFiles(folder, "devices_*.csv.bak"));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule);
            }
        }

        /// <summary>
        /// With only serial and type mapped, the asset has no name, yet the rule's log must still
        /// reach the end of page 1.
        /// </summary>
        [Fact]
        public void ExcelImporter_ImportAssets_WithNoNameMapping_FinishesThePage()
        {
            int rule = AddRule(_session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel,
                new[] { "Serial=" + F(Asset.DtsFields.SerialNumber), "Type=" + F(Asset.DtsFields.AssetType) }, v => v.Add(ImportRule.RuleFields.UniqueFields, "Serial"));
            DropFile(rule, "devices.csv", "Serial,Type\nXB-1,Laptop\n");
            try
            {
                new ExcelImporter(_session).ImportAssets(false);
                Assert.Contains("Finished processing page #1", new ImportRule(_session, rule).DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule);
            }
        }

        /// <summary>
        /// Four property kinds for the data-table converter: text, a date, a flag and a 64-bit
        /// number.
        /// </summary>
        private class Gadget
        {
            public string Name { get; set; }
            public DateTime Bought { get; set; }
            public bool Managed { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// Converter whose ValidateAdd throws for the item "bad" and accepts any other, to show
        /// that one failing item does not end its page.
        /// </summary>
        private class FailsOnBad : AssetConverter<string, List<string>>
        {
            public FailsOnBad(MqCensusSessionCore session, ImportRule rule) : base(session, rule)
            {
            }

            public override bool ValidateAdd(string item, ImportProcess<string, AssetBase, List<string>> process)
            {
                return item != "bad" ? true : throw new FormatException(item);
            }
        }

        [Fact]
        public void ImportFramework_ConvertsDatesAndSimpleValues_ImportsThePageAfterAFailedItem_AndGivesTheLastCompletedRun()
        {
            // A fixed run time stored as LastRun with the status Success; GetLastCompletedImportTS
            // must give it back unchanged.
            DateTime run = new DateTime(2024, 5, 6, 7, 8, 9);
            int rule = AddRule(_session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel, new string[0], v =>
            {
                v.Add(ConfigurationItem.DtsFields.LastRun, run);
                v.Add(ImportRule.RuleFields.LastRunStatus, (int)ImportRule.ImportStatus.Success);
            });
            try
            {
                ImportRule impRule = new ImportRule(_session, rule);
                Gadget[] gadgets = { new Gadget { Name = "pc", Bought = run, Managed = true, Size = 5000000000 } };
                // Without ConvertPropertiesInLowerLevels the flag and the number still come out as
                // text. 5000000000 is above Int32.MaxValue (2147483647), so the column must keep
                // the whole long.
                System.Data.DataRow flat = new ImportToDataTableConverter(null).Convert(gadgets, impRule).Rows[0];
                Assert.Equal(new[] { "True", "5000000000" }, new[] { flat["Managed"], flat["Size"] });
                // With the option set, Bought is written as the run's short date string, so the
                // time of day is dropped.
                System.Data.DataRow nested = new ImportToDataTableConverter(null) { ConvertPropertiesInLowerLevels = true }.Convert(gadgets, impRule).Rows[0];
                Assert.Equal(new[] { "pc", run.ToShortDateString(), "True" }, new[] { nested["Name"], nested["Bought"], nested["Managed"] });

                VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                ImportProcess<string, AssetBase, List<string>> process = new ImportProcess<string, AssetBase, List<string>>(assets, impRule, new ImportProcessParameters());
                process.Converter = new FailsOnBad(_session, impRule);
                // "bad" throws between "a" and "c", yet TotalProcessed counts all three, so the
                // exception does not stop the page.
                process.ImportPage(new List<string> { "a", "bad", "c" });
                Assert.Equal(3, process.Progress.TotalProcessed);

                Assert.Equal(run, new ImportContinuation(impRule, assets).GetLastCompletedImportTS());
            }
            finally
            {
                DeleteRule(_session, rule);
            }
        }

        /// <summary>
        /// A JAMF computer with no model still gets the Computer asset type, and its udid becomes
        /// the asset's external ID; FillSpecificData returns true for it.
        /// </summary>
        [Fact]
        public void JAMFComputerConverter_FillSpecificData_GivesAComputerWithoutAModelItsTypeAndID()
        {
            int rule = JamfRule("Computers");
            try
            {
                AssetBase asset = new AssetBase(_session.Projects.Get(VNProject.ProjTemplate.Asset));
                Assert.True(new JAMFComputerConverter(_session, new ImportRule(_session, rule)).FillSpecificData(new JAMFComputer { udid = "U-9", name = "Lab 9" }, asset));
                Assert.Equal((int)MqUtilsNET.Basic.AssetTypes.Computer, asset.AssetType);
                Assert.Equal("U-9", asset.ExternalID);
            }
            finally
            {
                DeleteRule(_session, rule);
            }
        }

        /// <summary>
        /// The rule's default for the AssetType field is "2", and the imported mobile device M-7
        /// carries 2. Its serial, computer name and model description come from the server's data.
        /// </summary>
        [Fact]
        public void JAMFImporter_SyncAll_ImportsMobileDevices_OfTheTypeTheRuleDefaultGives()
        {
            int rule = JamfRule("Mobile Devices", new Dictionary<int, string> { { Asset.DtsFields.AssetType.ID, "2" } });
            try
            {
                new JAMFImporter(_session).SyncAll(true);

                VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                DtsRecord ipad = assets.Records.GetRecordWithAnyKey("M-7", Asset.DtsFields.ExternalID.ID);
                Assert.Equal("DMP777", ipad.GetFieldValueS(Asset.DtsFields.SerialNumber));
                Assert.Equal("IPAD-07", ipad.GetFieldValueS(Asset.DtsFields.ComputerName));
                Assert.Equal("iPad (9th generation)", ipad.GetFieldValueS(Asset.DtsFields.Model_Description));
                Assert.Equal(2, ipad.GetFieldValueL(Asset.DtsFields.AssetType));
                Assert.Equal(rule, ipad.GetFieldValueL(Asset.DtsFields.IntegrationSource));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule);
            }
        }

        /// <summary>
        /// The user j.doe is created first so that computer U-1 can be allocated to that account.
        /// Computers and mobile devices together give three assets of the rule, and U-2 comes in as
        /// a Laptop rather than a Computer.
        /// </summary>
        [Fact]
        public void JAMFImporter_SyncAll_ImportsComputersAsAssets_AndReusesTheSavedToken()
        {
            int user = _session.Projects.GetUsersProject().Records.Create(UserValues("j.doe"));
            int rule = JamfRule("Computers;Mobile Devices");
            try
            {
                new JAMFImporter(_session).SyncAll(true);

                VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
                DtsRecord lab = assets.Records.GetRecordWithAnyKey("U-1", Asset.DtsFields.ExternalID.ID);
                Assert.Equal("C02AAA", lab.GetFieldValueS(Asset.DtsFields.SerialNumber));
                Assert.Equal((int)MqUtilsNET.Basic.AssetTypes.Computer, lab.GetFieldValueL(Asset.DtsFields.AssetType));
                Assert.Equal(user, lab.GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
                Assert.Equal(rule, lab.GetFieldValueL(Asset.DtsFields.IntegrationSource));
                Assert.Equal((int)MqUtilsNET.Basic.AssetTypes.Laptop, assets.Records.GetRecordWithAnyKey("U-2", Asset.DtsFields.ExternalID.ID).GetFieldValueL(Asset.DtsFields.AssetType));
                Assert.Equal(3, assets.Records.GetIDs("IntegrationSource = " + rule).Length);

                // A second run takes the token saved on the rule; one with an expired date gets a new one.
                ImportRule saved = new ImportRule(_session, rule);
                // The first run stores an access token on the rule record, and the second run must
                // leave it unchanged.
                string token = saved.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
                Assert.NotEqual("", token);
                new JAMFImporter(_session).SyncAll(true);
                Assert.Equal(token, saved.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
                // Moving ExpirationDate a minute into the past makes the next run fetch a new
                // token instead of reusing the stored one.
                saved.DtsRecord.UpdateField(ConfigurationItem.DtsFields.ExpirationDate, DateTime.Now.AddMinutes(-1));
                new JAMFImporter(_session).SyncAll(true);
                Assert.NotEqual(token, saved.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "nID = " + user);
            }
        }

        /// <summary>
        /// A secret key on the rule turns the run to the school edition, which is expected to yield
        /// device M-7 with its serial. The null-conditional turns a missing record into a failed
        /// assertion rather than an exception.
        /// </summary>
        [Fact]
        public void JAMFImporter_SyncAll_SchoolEdition_ImportsTheDevicesOfApiDevices_WithTheRulesToken()
        {
            int rule = JamfRule("Mobile Devices", new Dictionary<int, string> { { Asset.DtsFields.AssetType.ID, "2" } }, "school-key");
            try
            {
                new JAMFImporter(_session).SyncAll(true);

                DtsRecord ipad = _session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetRecordWithAnyKey("M-7", Asset.DtsFields.ExternalID.ID);
                Assert.Equal("DMP777", ipad?.GetFieldValueS(Asset.DtsFields.SerialNumber));
            }
            finally
            {
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Asset, "IntegrationSource = " + rule);
            }
        }

        /// <summary>
        /// TypesToImport_OneRoster on the global record chooses students and staff. Student st1
        /// becomes a Student in the Students group at Oak School, teacher t1 joins Teachers, and
        /// the Elm School location is made. The rule's last run ends as Success.
        /// </summary>
        [Fact]
        public void OneRosterConnector_ImportUsers_ImportsStudentsAndStaffPerSchool_WithLocationsAndGroups()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "Students;Staff");
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster,
                new[] { "sourceId=" + F(UserAccount.DtsFields.ExternalID), "username=" + F(UserAccount.DtsFields.UserName),
                    "familyName=" + F(UserAccount.DtsFields.Last_Name), "email=" + F(UserAccount.DtsFields.Email_1),
                    "location=" + F(UserAccount.DtsFields.Location) }, Client(_servers.Url, "or-client", "or-secret"));
            try
            {
                new OneRosterConnector().ImportUsers(_session);

                UserAccount ann = _session.UserAccounts.FirstWithExternalID("st1");
                Assert.Equal("ann.o", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.UserName));
                Assert.Equal("Student", ann.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Category));
                Assert.Contains("Students", ann.GetGroups());
                Assert.Contains("Teachers", _session.UserAccounts.FirstWithExternalID("t1").GetGroups());
                Assert.NotNull(_session.UserAccounts.FirstWithExternalID("st4"));
                Assert.Equal(_session.Locations.GetByShortName("Oak School").ID, ann.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Location));
                Assert.NotNull(_session.Locations.GetByShortName("Elm School"));
                Assert.Equal((int)ImportRule.ImportStatus.Success, new ImportRule(_session, rule).DtsRecord.GetFieldValueL(ImportRule.RuleFields.LastRunStatus));
                // Each school's city hangs under the country; a second run updates the users, their location given by its full name.
                Assert.Equal(VNLocation.LevelEnum.Country, _session.Locations.Get(_session.Locations.GetByShortName("Shelbyville").ParentID)?.Level);
                // The local change to the last name is overwritten by the second run with the
                // source's value.
                ann.DtsRecUser.UpdateField(UserAccount.DtsFields.Last_Name, "Old");
                new OneRosterConnector().ImportUsers(_session);
                Assert.Equal("Oak", _session.UserAccounts.FirstWithExternalID("st1").DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
            }
            finally
            {
                global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "");
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID IN ('st1','st2','st3','st4','t1')");
            }
        }

        /// <summary>
        /// The PowerSchool types setting is on the ImportRule settings record, not the global one
        /// OneRoster uses. Dotted mapping names reach nested JSON, and EXT. names reach the
        /// students' extension. Both e-mail paths map to Email_1. Students join the district
        /// organization D-UUID-1, and s103 is expected to be skipped because only active students
        /// are taken.
        /// </summary>
        [Fact]
        public void PowerSchoolConnector_ImportUsers_ImportsTheDistrictStaffAndActiveStudents_WithExtensionFields()
        {
            DtsRecord settings = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ImportRule);
            settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Students;Staff");
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool,
                new[] { "id=" + F(UserAccount.DtsFields.ExternalID_PowerSchool), "name.last_name=" + F(UserAccount.DtsFields.Last_Name),
                    "contact_info.email=" + F(UserAccount.DtsFields.Email_1), "emails.work_email=" + F(UserAccount.DtsFields.Email_1),
                    "EXT.u_students_extension.locker=" + F(UserAccount.DtsFields.Lunch_ID) }, Client(_servers.Url, "ps-client", "ps-secret"));
            try
            {
                new PowerSchoolConnector().ImportUsers(_session);

                OrganizationAccount district = _session.Organizations.FindWithExternalID_Powerschool("D-UUID-1");
                Assert.Equal("River District", district.Name);
                UserAccount al = _session.UserAccounts.FirstWithExternalID_PowerSchool("s101");
                Assert.Equal("Active", al.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name));
                Assert.Equal("L-12", al.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Lunch_ID));
                Assert.Equal(district.ID, al.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Organization));
                Assert.NotNull(_session.UserAccounts.FirstWithExternalID_PowerSchool("s102"));
                Assert.Null(_session.UserAccounts.FirstWithExternalID_PowerSchool("s103"));
                Assert.Contains("Teachers", _session.UserAccounts.FirstWithExternalID_PowerSchool("t91").GetGroups());
                // The school's location hangs under its state.
                Assert.Equal("IL", _session.Locations.Get(_session.Locations.GetByShortName("River High").ParentID).ShortName);
            }
            finally
            {
                // The settings and rule are reset, and every user with a PowerSchool ID is
                // deleted, since this test made all of them.
                settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "");
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID_PowerSchool IS NOT NULL");
            }
        }

        /// <summary>
        /// With pages of 100, 101 records per source give a full first page and a second page of
        /// one. So 101 users from each source shows that the second page was fetched.
        /// </summary>
        [Fact]
        public void OneRosterAndPowerSchool_PageThroughMoreThanOnePageOf100()
        {
            Newtonsoft.Json.Linq.JArray or = new Newtonsoft.Json.Linq.JArray(), ps = new Newtonsoft.Json.Linq.JArray();
            for (int i = 0; i < 101; i++)
            {
                or.Add(Newtonsoft.Json.Linq.JObject.FromObject(new { sourceId = "pg" + i, email = "pg" + i + "@big.edu" }));
                // PowerSchool ids 5000 to 5100 are expected back as ExternalID_PowerSchool values
                // starting with s5, so the importer prefixes the id with s. Enroll status A marks
                // each student active. The single-quoted JSON is accepted by Newtonsoft's parser.
                ps.Add(Newtonsoft.Json.Linq.JObject.Parse("{id:'" + (5000 + i) + "',contact_info:{email:'p" + i + "@big.org'},school_enrollment:{enroll_status:'A'}}"));
            }
            Directory.CreateDirectory(_data);
            string data = Path.Combine(_data, "paging.json");
            // One data file holds both services' clients, one school each, and the generated
            // students. DataServers starts a second server on it for this test alone, and it is
            // stopped when the using block ends.
            File.WriteAllText(data, Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                oneroster = new { clientId = "c", secret = "s", schools = new[] { new { sourceId = "g1", name = "Big School", metadata = new { city = "Bigtown" }, students = or } } },
                powerschool = new { clientId = "c", secret = "s", district = new { name = "Big District", uuid = "BIG" }, schools = new[] { new { id = "21", name = "Big High", addresses = new { physical = new { city = "Bigtown" } }, students = ps } } }
            }).ToString());
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global), settings = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ImportRule);
            global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "Students");
            settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Students");
            List<int> rules = new List<int>();
            using (StandInServers big = new DataServers(data))
            {
                Action<FieldValueCollection> service = Client(big.Url, "c", "s");
                try
                {
                    rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster,
                        new[] { "sourceId=" + F(UserAccount.DtsFields.ExternalID), "email=" + F(UserAccount.DtsFields.Email_1) }, service));
                    rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool,
                        new[] { "id=" + F(UserAccount.DtsFields.ExternalID_PowerSchool), "contact_info.email=" + F(UserAccount.DtsFields.Email_1) }, service));
                    new OneRosterConnector().ImportUsers(_session);
                    new PowerSchoolConnector().ImportUsers(_session);

                    VNProject users = _session.Projects.GetUsersProject();
                    Assert.Equal(101, users.Records.GetIDs("ExternalID LIKE 'pg%'").Length);
                    Assert.Equal(101, users.Records.GetIDs("ExternalID_PowerSchool LIKE 's5%'").Length);
                }
                finally
                {
                    global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "");
                    settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "");
                    rules.ForEach(r => DeleteRule(_session, r));
                    DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID LIKE 'pg%' OR ExternalID_PowerSchool IS NOT NULL");
                }
            }
        }

        [Fact]
        public void OneRosterAndPowerSchool_StopPagingAtAnEmptyAnswer_FailARunWithoutAToken_AndSkipAPageThatFailsToConvert()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global), settings = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.ImportRule);
            global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "Students;Staff");
            settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Students;Staff");
            Directory.CreateDirectory(_data);
            string data = Path.Combine(_data, "empty.json");
            List<int> rules = new List<int>();
            try
            {
                // Empty answers: the school list, then a school's students and teachers (staff).
                foreach (string schools in new[] { "null", "[{sourceId:'e1',id:'31',name:'Empty School',students:null,teachers:null,staff:null}]" })
                {
                    // The first pass serves no school list at all. The second serves one school
                    // whose students, teachers and staff are null. The one-minute wait fails the
                    // test if paging does not stop at an empty answer.
                    File.WriteAllText(data, "{oneroster:{clientId:'c',secret:'s',schools:" + schools + "},powerschool:{clientId:'c',secret:'s',districtStaff:null,schools:" + schools + "}}");
                    using (StandInServers empty = new DataServers(data))
                    {
                        rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster, new string[0], Client(empty.Url, "c", "s")));
                        rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, new string[0], Client(empty.Url, "c", "s")));
                        Assert.True(System.Threading.Tasks.Task.Run(() =>
                        {
                            new OneRosterConnector().ImportUsers(_session);
                            new PowerSchoolConnector().ImportUsers(_session);
                        }).Wait(60000));
                        // Each pass's rules are deleted before its server stops, so the next
                        // pass's runs do not reach a stopped server.
                        rules.ForEach(r => DeleteRule(_session, r));
                        rules.Clear();
                    }
                }
                // A refused token request fails the run instead of importing with no token; a page whose
                // rows fail to convert (the mapped homeroom column is missing) is not imported.
                rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster, new string[0], Client(_servers.Url, "or-client", "wrong")));
                rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, new string[0], Client(_servers.Url, "ps-client", "wrong")));
                rules.Add(AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool,
                    new[] { "id=" + F(UserAccount.DtsFields.ExternalID_PowerSchool), "contact_info.email=" + F(UserAccount.DtsFields.Email_1),
                        "homeroom=" + F(UserAccount.DtsFields.Homeroom_Teacher) }, Client(_servers.Url, "ps-client", "ps-secret")));
                // Three rules run against the shared server. The first two, with the wrong secret,
                // must end Failed. The third has valid credentials but maps a homeroom column the
                // data lacks, so the account with the river.org address is not imported.
                new OneRosterConnector().ImportUsers(_session);
                new PowerSchoolConnector().ImportUsers(_session);
                Assert.All(rules.Take(2), r => Assert.Equal((int)ImportRule.ImportStatus.Failed, new ImportRule(_session, r).DtsRecord.GetFieldValueL(ImportRule.RuleFields.LastRunStatus)));
                Assert.Null(_session.UserAccounts.FirstWithEmail("bea@river.org"));
            }
            finally
            {
                global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "");
                settings.UpdateField(ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "");
                rules.ForEach(r => DeleteRule(_session, r));
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID_PowerSchool IS NOT NULL");
            }
        }

        /// <summary>
        /// MaximumItems 2 caps each page. Oak School's three students yield st1 and st2, while Elm
        /// School's single student st4 is still taken, so the cap applies per page, not per run.
        /// </summary>
        [Fact]
        public void MaximumItems_LimitsTheUsersTakenFromEachPage()
        {
            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "Students");
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster,
                new[] { "sourceId=" + F(UserAccount.DtsFields.ExternalID) }, Client(_servers.Url, "or-client", "or-secret", v => v.Add(ConfigurationItem.DtsFields.MaximumItems, 2)));
            try
            {
                new OneRosterConnector().ImportUsers(_session);
                // Oak School's page has three students, Elm School's one.
                Assert.Equal(new[] { "st1", "st2", "st4" }, new[] { "st1", "st2", "st3", "st4" }.Where(id => _session.UserAccounts.FirstWithExternalID(id) != null));
            }
            finally
            {
                global.UpdateField(ConfigurationItem.DtsFields.TypesToImport_OneRoster, "");
                DeleteRule(_session, rule);
                DeleteWhere(_session, VNProject.ProjTemplate.Users, "ExternalID LIKE 'st%'");
            }
        }

        /// <summary>
        /// With the active-status filter, the report numbers each school with its count and ends
        /// with the district total; the expected text has CRLF line ends and a blank line before
        /// the total.
        /// </summary>
        [Fact]
        public void PowerSchoolConnector_GetStudentsCount_LogsTheStudentsPerSchoolAndTheDistrictTotal()
        {
            string log = PowerSchoolReport(new string[0], s => new PowerSchoolConnector().GetStudentsCount(s, "school_enrollment.enroll_status==A"), "District total");
            Assert.Contains("1) River High = 2\r\n\r\nDistrict total = 2", log);
        }

        /// <summary>
        /// The report logs each mapped column of the active students with the field's name and ID,
        /// here the locker value L-12 for Lunch ID, and creates no user.
        /// </summary>
        [Fact]
        public void PowerSchoolConnector_TestPowerSchoolExtensions_LogsTheMappedColumnsOfActiveStudents_AndImportsNothing()
        {
            string log = PowerSchoolReport(new[] { "id=" + F(UserAccount.DtsFields.ExternalID_PowerSchool), "EXT.u_students_extension.locker=" + F(UserAccount.DtsFields.Lunch_ID) },
                s => new PowerSchoolConnector().TestPowerSchoolExtensions(s), "TestPowerSchoolExtensions - End");
            Assert.Contains("EXT.u_students_extension.locker (Lunch ID-" + F(UserAccount.DtsFields.Lunch_ID) + ") = L-12", log);
            Assert.Null(_session.UserAccounts.FirstWithExternalID_PowerSchool("s101"));
        }

        /// <summary>
        /// A JAMF rule at the stand-in for the given entities, its password stored as the service keeps it.
        /// </summary>
        private int JamfRule(string entities, Dictionary<int, string> defaults = null, string secretKey = null)
        {
            // The JAMF password is stored as base64 of bytes protected with ProtectedData in
            // CurrentUser scope, so only the same user can read it back. Defaults and an optional
            // secret key go on the same rule.
            return AddRule(_session, ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.JAMF, new string[0], v =>
            {
                v.Add(ImportRule.RuleFields.ServiceURL, _servers.Url);
                v.Add(ConfigurationItem.DtsFields.Username, "api");
                v.Add(ConfigurationItem.DtsFields.Password, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes("jamf-pass"), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
                v.Add(ConfigurationItem.DtsFields.EntitiesToSynchronize, entities);
                if (secretKey != null)
                    v.Add(ConfigurationItem.DtsFields.SecretKey, secretKey);
            }, defaults);
        }

        /// <summary>
        /// A rule's service URL, client ID and secret (and more values).
        /// </summary>
        private static Action<FieldValueCollection> Client(string url, string id, string secret, Action<FieldValueCollection> more = null)
        {
            // The action runs inside AddRule after the common fields, so the URL, client ID and
            // secret are set before more adds anything else.
            return v =>
            {
                v.Add(ImportRule.RuleFields.ServiceURL, url);
                v.Add(ConfigurationItem.DtsFields.ClientID, id);
                v.Add(ConfigurationItem.DtsFields.SecretKey, secret);
                more?.Invoke(v);
            };
        }

        /// <summary>
        /// Opens the protected data-file constructor to tests that serve a file they generated.
        /// </summary>
        private class DataServers : StandInServers
        {
            public DataServers(string data) : base(data)
            {
            }
        }

        /// <summary>
        /// Runs a PowerSchool report on a session of its own under a PowerSchool rule with the given
        /// mappings, and returns the program's log once it holds the given end text.
        /// </summary>
        private string PowerSchoolReport(string[] mappings, Action<MqCensusSessionCore> report, string end)
        {
            // The report runs on a new session, so it reads the rule from the database rather than
            // from this test's session.
            int rule = AddRule(_session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, mappings, Client(_servers.Url, "ps-client", "ps-secret"));
            Directory.CreateDirectory(_data);
            // MQCEN_LOG is pointed at a file under _data for the report and set back to its old
            // value in finally.
            string path = Path.Combine(_data, "report.log"), programLog = Environment.GetEnvironmentVariable("MQCEN_LOG");
            Environment.SetEnvironmentVariable("MQCEN_LOG", path);
            try
            {
                report(new MqCensusSessionCore());
                // Polls up to 300 times at 100 ms, about 30 seconds, for the end text. If the text
                // never appears, the log so far is returned and the caller's assertion fails; if
                // the file was never written, ReadAllText throws.
                for (int i = 0; i < 300 && !(File.Exists(path) && File.ReadAllText(path).Contains(end)); i++)
                    System.Threading.Thread.Sleep(100);
                return File.ReadAllText(path);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MQCEN_LOG", programLog);
                DeleteRule(_session, rule);
            }
        }

        /// <summary>
        /// Field values for a new user that hold only a user name; callers add more before Create.
        /// </summary>
        private FieldValueCollection UserValues(string userName)
        {
            FieldValueCollection values = _session.Projects.GetUsersProject().FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, userName);
            return values;
        }
    }
}
