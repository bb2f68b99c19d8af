/*
 * Runs the census session core against the databases built by the shared ProgramDatabases fixture.
 * It covers opening and closing a trusted session and a full create, read, find, update and delete
 * cycle in three project templates. It also checks settings kept on the global configuration
 * record, template aliases that reach one project, which database each data store names, and
 * choice values that match no choice. Tests that add records delete them afterwards, and the
 * settings test puts debug mode back, so every test sees the same starting data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds one ProgramDatabases for the whole class and a new instance, so a new session,
    /// for each test.
    /// </summary>
    public class MqCenCoreTests : IClassFixture<ProgramDatabases>
    {
        /// <summary>
        /// Only the first test opens this session; the others reach projects and settings through
        /// it as constructed.
        /// </summary>
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        public MqCenCoreTests(ProgramDatabases databases)
        {
            // Stops every test early if the fixture could not build the databases, before any
            // session call can fail less clearly.
            Assert.True(databases.Created);
        }

        /// <summary>
        /// Writes a temporary INI-style logon file with the user and an absolute path to the
        /// session file next to the test binaries, and returns the file's path for VNLogonInfoFile
        /// to read.
        /// </summary>
        private static string LogonFile(string user)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "[LogonInfo]\nUser=" + user + "\nCenSessionFile=" +
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqCenServer.ini") + "\n");
            return file;
        }

        [Fact]
        public void TrustedSession_OpensFromLogonInfoFile_AndCloses()
        {
            // The session opens with the values VNLogonInfoFile read back from the file, so this
            // also checks that the file round-trips.
            VNLogonInfoFile logon = new VNLogonInfoFile(LogonFile("MqService"));
            Assert.True(_session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<TRUSTED_SESSION_KEY>"));
            // The service account has user ID 1; after CloseSession the ID reads 0.
            Assert.Equal(1, _session.GetUserID());
            Assert.Equal("Users", _session.Projects.GetUsersProject().Name);
            _session.CloseSession();
            Assert.Equal(0, _session.GetUserID());

            // A user the users database doesn't know makes OpenTrustedSession return false rather
            // than throw, with the same session file and key.
            VNLogonInfoFile stranger = new VNLogonInfoFile(LogonFile("nobody"));
            Assert.False(_session.OpenTrustedSession(stranger.User, stranger.CenSessionFile, "<TRUSTED_SESSION_KEY>"));
        }

        [Fact]
        public void Records_AreAddedReadUpdatedAndDeleted_InUsersAssetsAndConfigurationItems()
        {
            // Choice fields take a choice's name, an enum or an ID, and read back as name or ID.
            RecordCycle(VNProject.ProjTemplate.Users, UserAccount.DtsFields.UserName, "ann",
                UserAccount.DtsFields.Category, "Student", 2, UserAccount.CategoryEnum.Staff, "Staff");
            // Worked pairs: for users the name "Student" is stored as ID 2 and the enum Staff
            // reads back as "Staff"; for devices the enum Lost is stored as ID 4 and the name "In
            // Stock" reads back unchanged.
            RecordCycle(VNProject.ProjTemplate.Devices, Asset.DtsFields.SerialNumber, "SN-1",
                Asset.DtsFields.Status, Asset.StatusLifeCycle.Lost, 4, "In Stock", "In Stock");

            VNProject config = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
            FieldValueCollection values = config.FieldValuesToSave();
            DateTime lastRun = new DateTime(2026, 3, 4, 5, 6, 7);
            values.Add(ConfigurationItem.DtsFields.TenantID, "tenant");
            values.Add(ConfigurationItem.DtsFields.LastRun, lastRun);
            int id = config.Records.Create(values);
            // The time has no fractional seconds, so it still compares equal if the store keeps
            // time only to the second.
            Assert.Equal(lastRun, config.Records.GetRecord(id).GetFieldValueD(ConfigurationItem.DtsFields.LastRun));
            // UpdateField returns true and writes at once, so a fresh GetRecord sees 993.
            Assert.True(config.Records.GetRecord(id).UpdateField(ConfigurationItem.DtsFields.Port, 993));
            Assert.Equal(993, config.Records.GetRecord(id).GetFieldValueL(ConfigurationItem.DtsFields.Port));
            List<string> errors = null;
            Assert.True(config.Records.Delete(new[] { id }, ref errors));
        }

        /// <summary>
        /// Takes one record through its whole life in a project. choiceValue and newChoice may be a
        /// name, an enum or an ID; choiceID is the ID expected after create and newChoiceName the
        /// name expected after the update.
        /// </summary>
        private void RecordCycle(VNProject.ProjTemplate template, DeclaredDtsField key, string keyValue,
            DeclaredDtsField choice, object choiceValue, int choiceID, object newChoice, string newChoiceName)
        {
            VNProject project = _session.Projects.Get(template);
            FieldValueCollection values = new FieldValueCollection(project);
            values.Add(key, keyValue);
            values.Add(choice, choiceValue);
            int id = project.Records.Create(values);
            Assert.True(id > 0);

            DtsRecord record = project.Records.GetRecord(id);
            Assert.Equal(keyValue, record.GetFieldValueS(key));
            Assert.Equal(choiceID, record.GetFieldValueL(choice));

            SQLStatementBuilder byKey = new SQLStatementBuilder();
            byKey.AddEqualCondition(key, keyValue);
            // The key value must be unique in the project, or GetIDs returns more than this one
            // ID.
            Assert.Equal(new[] { id }, project.Records.GetIDs(byKey));

            FieldValueCollection change = project.FieldValuesToSave();
            change.Add(choice, newChoice);
            project.Records.Update(new[] { id }, change);
            Assert.Equal(newChoiceName, project.Records.GetRecord(id).GetFieldValueS(choice));

            List<string> errors = null;
            Assert.True(project.Records.Delete(new[] { id }, ref errors));
            // A deleted record reads back as null, not as an empty record.
            Assert.Null(project.Records.GetRecord(id));
            // Deleting an ID that is gone returns false and leaves exactly one message in errors,
            // which may start as null.
            Assert.False(project.Records.Delete(new[] { id }, ref errors));
            Assert.Single(errors);
        }

        [Fact]
        public void Settings_AreReadAndChangedThroughTheGlobalRecord()
        {
            // Defaults of the freshly built configuration database: poll interval 5, debug mode
            // no.
            Assert.Equal(5, _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.MailServicePollInterval));
            Assert.Equal(YesNo.Values.no, _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.DebugMode));

            DtsRecord global = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global);
            int debugMode = global.Project.Fields.GetField("DebugMode", true).ID;
            // A yes/no field takes the text "yes", and the setting getter reads the change
            // straight from the global record.
            Assert.True(global.UpdateField(debugMode, "yes"));
            Assert.Equal(YesNo.Values.yes, _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.DebugMode));
            // An unset text setting reads as an empty string, not null.
            Assert.Equal("", _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFromAddress));
            // Restores debug mode so the default check above holds on the next run.
            global.UpdateField(debugMode, "no");
        }

        [Fact]
        public void ProjTemplateNames_ReachTheSameProjectAsTheirAliases()
        {
            string[][] aliases =
            {
                new[] { "Users", "UserAccounts", "People", "EnrolUser" },
                new[] { "Asset", "HITAsset", "Devices", "Computers", "Resources", "google", "VIZOR_ASSETS", "_15_Census_Assets" },
                new[] { "ConfigurationItem", "ConfigurationAssets", "ServiceConfigurationItems", "SystemProperties", "_28_Config_Import_Export", "ImportSource" }
            };
            foreach (string[] names in aliases)
            {
                // Enum.Parse by name requires every alias to be a member of ProjTemplate;
                // Assert.Same then needs the very same project instance for each.
                VNProject[] projects = names.Select(n => _session.Projects.Get((VNProject.ProjTemplate)Enum.Parse(typeof(VNProject.ProjTemplate), n))).ToArray();
                Assert.All(projects, p => Assert.Same(projects[0], p));
                Assert.NotNull(projects[0]);
            }
            // Users is project 8, template value 15 gives project 15, ID 28 and the name
            // "configuration items" reach one project, and ID 999 gives null.
            Assert.Equal(8, _session.Projects.GetUsersProject().ID);
            Assert.Equal(15, _session.Projects.Get((VNProject.ProjTemplate)15).ID);
            Assert.Same(_session.Projects.Get(28), _session.Projects.Get("configuration items"));
            Assert.Null(_session.Projects.Get(999));
        }

        [Fact]
        public void DataStores_ComeFromTheProjectOrTheProgram()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            // One project draws on two databases: its web SQL Server store is the assets one and
            // its users store the users one.
            Assert.Equal("MqCenAssets", assets.DataStore(VNDataStore.DataStoreType.SQLServer_Web).DatabaseName);
            Assert.Equal("MqCenUsers", assets.DataStore(VNDataStore.DataStoreType.Users).DatabaseName);
            Assert.Equal("MqCenDef", assets.VNDataStores.Get(VNDataStore.DataStoreType.cenDef).DatabaseName);
            Assert.Equal("MqCenUsers", _session.GetUsersDataStore().DatabaseName);
            // A store type with no database gives null rather than throwing.
            Assert.Null(_session.DataStore(VNDataStore.DataStoreType.Mail));
        }

        [Fact]
        public void UnknownChoiceNames_AreNotSaved()
        {
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.Category, "No such category");
            values.Add(99999, "no such field");
            int id = users.Records.Create(values);
            // A choice name that matches nothing, and field ID 99999, still let Create succeed;
            // the choice is stored as ID 0 and reads back as an empty name.
            Assert.Equal(0, users.Records.GetRecord(id).GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.Equal("", users.Records.GetRecord(id).GetFieldValueS(UserAccount.DtsFields.Category));
            List<string> errors = null;
            users.Records.Delete(new[] { id }, ref errors);
        }
    }
}
