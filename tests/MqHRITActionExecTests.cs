/*
 * Drives the HR/IT action engine end to end against the test databases. Scenarios cover jobs that
 * end, actions queued by employee event or by resource status, prerequisites and start dates, and
 * action types that run a command, open a help-desk ticket, queue an email or change a directory
 * entry. The constructor adds employee 100, and each test then seeds jobs, actions and resources
 * with raw SQL through the static helpers. It calls ExecuteActions or a queuing method and reads
 * status columns back. Dispose empties the tables the tests write and resets the configuration
 * columns they change, so each test starts from the same rows.
 */
using System;
using System.Data;
using System.DirectoryServices;
using CyneZo;
using MqCenCore;
using MqCenInt;
using MqDBTools404;
using MqHRITActionExec;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class passes itself as the IMqCenApp argument of the queuing calls; xUnit calls Dispose
    /// after each test.
    /// </summary>
    public class MqHRITActionExecTests : IClassFixture<ProgramDatabases>, IDisposable, MqCenX20.IMqCenApp
    {
        /// <summary>
        /// EMP is the employee every seeded row belongs to. ENDED_JOB and OTHER_JOB are job
        /// positions that double as resource role IDs, so a resource's role ties it to one job.
        /// </summary>
        private const int EMP = 100, OTHER_JOB = 8, ENDED_JOB = 7;
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly MqHRITActionExec.MqHRITActionExec _engine = new MqHRITActionExec.MqHRITActionExec();

        public MqHRITActionExecTests(ProgramDatabases databases)
        {
            Assert.True(databases.Created);
            // The employee starts with Status 1 and Can_Log_In -1; the role test expects
            // Can_Log_In unchanged.
            Sql("MqCenUsers", "INSERT INTO tblUser (nID, UserName, Status, Can_Log_In) VALUES (" + EMP + ", 'emp', 1, -1)");
        }

        public string ServerLocation
        {
            get { return ""; }
        }

        public void Dispose()
        {
            // Each entry is database.table, split on '.' so every DELETE runs in its own database.
            foreach (string table in new[] { "MqCenUsers.tblUser_Employment", "MqCenAssets.tblEmpRes", "MqCenAssets.tblActRes",
                                             "MqCenActions.tblDts", "MqCenActions.tblActionExec", "MqCenHelpDesk.tblDts", "MqCenHelpDesk.tblMailQueue" })
                Sql(table.Split('.')[0], "DELETE FROM " + table.Split('.')[1]);
            // Removes every user from ID 100 up and every asset from 500 up, the ID ranges the
            // tests insert into.
            Sql("MqCenUsers", "DELETE FROM tblUser WHERE nID >= " + EMP);
            Sql("MqCenAssets", "DELETE FROM tblDts WHERE nID >= 500");
            Sql("MqCenConfig", "UPDATE tblDts SET ExecuteMode = NULL, ADServer = NULL, ApplicationMode = NULL");
        }

        /// <summary>
        /// Opens a store on the named database for each call. SQL starting with SELECT returns its
        /// first table; anything else must report a non-negative count, with the statement as the
        /// failure message.
        /// </summary>
        private static DataTable Sql(string db, string sql)
        {
            VNDataStore ds = new VNDataStore(SQLServerManager.ConnectionString(db), db);
            if (sql.StartsWith("SELECT"))
                return ds.ExecuteQuery(sql).Tables[0];
            Assert.True(ds.ExecuteNonQuery(sql) >= 0, sql);
            return null;
        }

        private static object Value(string db, string sql)
        {
            DataTable t = Sql(db, sql);
            // First column of the first row, or null when there are no rows.
            return t.Rows.Count == 0 ? null : t.Rows[0][0];
        }

        /// <summary>
        /// Adds one employment row for the employee in department 3, unit 4. End date and end time
        /// go in separate columns, the time on 1900-01-01. The status is pasted in as SQL, so the
        /// default "NULL" leaves it empty.
        /// </summary>
        private static void Job(int position, int title, DateTime end, string status = "NULL")
        {
            Sql("MqCenUsers", "INSERT INTO tblUser_Employment (nID, Job_Position, Job_Title, Department, Unit, End_Date, End_Time, Employment_Status) VALUES (" +
                EMP + ", " + position + ", " + title + ", 3, 4, '" + end.ToString("yyyy-MM-dd") + "', '1900-01-01 " + end.ToString("HH:mm:ss") + "', " + status + ")");
        }

        /// <summary>
        /// Adds an action for the employee named "Action &lt;id&gt;", described as "Account
        /// %UserName%" (filled by the engine as "Account emp"). It may start from now plus
        /// startInDays; prev names a prerequisite action.
        /// </summary>
        private static void Action(int id, VNAction.ActionTypeEnum type, int eventType, string command = "", int prev = 0, int startInDays = 0)
        {
            Sql("MqCenActions", "INSERT INTO tblDts (nID, Name, Action_Type, Event_Type, Employee_ID, PrevAction, EarliestStartDate, Command, Description) VALUES (" +
                id + ", 'Action " + id + "', " + (int)type + ", " + eventType + ", " + EMP + ", " + prev + ", '" +
                DateTime.Now.AddDays(startInDays).ToString("yyyy-MM-dd HH:mm:ss") + "', '" + command + "', 'Account %UserName%')");
        }

        /// <summary>
        /// Adds resource id in status resStatus (22 unless given), links it to the action with the
        /// link status status, and gives it to the employee under the role.
        /// </summary>
        private static void Resource(int id, int actionID, int status, int role, int resStatus = 22)
        {
            Sql("MqCenAssets", "INSERT INTO tblDts (nID, Name, Status, nUsageType, tShowInSummary) VALUES (" + id + ", 'Res " + id + "', " + resStatus + ", 1, -1)");
            Sql("MqCenAssets", "INSERT INTO tblActRes (nActID, nResID, nStatus) VALUES (" + actionID + ", " + id + ", " + status + ")");
            Sql("MqCenAssets", "INSERT INTO tblEmpRes (nEmpID, nResID, nRoleID) VALUES (" + EMP + ", " + id + ", " + role + ")");
        }

        private static VNAction.ExecutionStatus ExecStatus(int actionID)
        {
            // An action with no row in tblActionExec reads as status 0.
            return (VNAction.ExecutionStatus)Convert.ToInt32(Value("MqCenActions", "SELECT nStatus FROM tblActionExec WHERE nActionID = " + actionID) ?? 0);
        }

        private CMqDataStore ActionsStore
        {
            // The queuing methods take the CMqDataStore of the action project's Actions store.
            get { return _session.Projects.Get(VNProject.ProjTemplate.Action).DataStore(VNDataStore.DataStoreType.Actions).MQDataStore; }
        }

        private static int ResourceStatus(int id)
        {
            return Convert.ToInt32(Value("MqCenAssets", "SELECT Status FROM tblDts WHERE nID = " + id));
        }

        [Fact]
        public void ExecuteActions_EmployeeWhoseJobEnded_IsTerminatedAndDeprovisioned()
        {
            // Job ended yesterday; a deprovisioning command action is linked to resource 500 under
            // that job's role.
            Job(ENDED_JOB, 1, DateTime.Now.AddDays(-1));
            Action(10, VNAction.ActionTypeEnum.Command, (int)actionEventType.deprovisioning, "echo off %UserName%");
            Resource(500, 10, 0, ENDED_JOB);

            // One run terminates employment and user, runs the command with %UserName% replaced,
            // stores its exit code and output in tResult, and deprovisions the resource.
            _engine.ExecuteActions(_session);

            Assert.Equal((int)VNUser.UserStatus.Terminating, Convert.ToInt32(Value("MqCenUsers", "SELECT Employment_Status FROM tblUser_Employment")));
            Assert.Equal((int)VNUser.UserStatus.Terminated, Convert.ToInt32(Value("MqCenUsers", "SELECT Status FROM tblUser WHERE nID = " + EMP)));
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(10));
            Assert.Equal("Exit code 0: off emp", Value("MqCenActions", "SELECT tResult FROM tblActionExec"));
            Assert.Equal((int)VNAsset.AssetProvisionStatus.Deprovisioned, ResourceStatus(500));
        }

        [Fact]
        public void ApplicationMode1_TheJobIsTheUsersOwnRecord()
        {
            // With ApplicationMode 1 on config record 1 no employment rows are seeded: the end
            // date on tblUser itself ends the job, and both status columns sit on tblUser.
            Sql("MqCenConfig", "UPDATE tblDts SET ApplicationMode = '1' WHERE nID = 1");
            Sql("MqCenUsers", "UPDATE tblUser SET End_Date = '" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + "', End_Time = '1900-01-01 00:00:00' WHERE nID = " + EMP);
            Action(15, VNAction.ActionTypeEnum.Command, (int)actionEventType.deprovisioning, "true");
            _engine.ExecuteActions(_session);
            Assert.Equal(new object[] { (int)VNUser.UserStatus.Terminating, (int)VNUser.UserStatus.Terminated },
                Sql("MqCenUsers", "SELECT Employment_Status, Status FROM tblUser WHERE nID = " + EMP).Rows[0].ItemArray);
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(15));
        }

        [Fact]
        public void AddActionsToBeExecuted_QueuesTheEmployeesActionsOfTheEventOnce()
        {
            // One provisioning and one deprovisioning action; queuing provisioning twice must add
            // action 11 once and leave 12 out.
            Action(11, VNAction.ActionTypeEnum.Manual, (int)actionEventType.provisioning);
            Action(12, VNAction.ActionTypeEnum.Manual, (int)actionEventType.deprovisioning);
            for (int i = 0; i < 2; i++)
                _engine.AddActionsToBeExecuted(ActionsStore, ActionsStore, EMP, actionEventType.provisioning, this);
            Assert.Equal(VNAction.ExecutionStatus.Pending, ExecStatus(11));
            Assert.Equal(VNAction.ExecutionStatus.NotQueued, ExecStatus(12));
            Assert.Equal(1L, Value("MqCenActions", "SELECT COUNT(*) FROM tblActionExec"));
        }

        [Fact]
        public void AddActionsToBeExecutedByResource_QueuesTheResourcesActionsForTheStatus()
        {
            Action(13, VNAction.ActionTypeEnum.Manual, (int)actionEventType.deprovisioning);
            Action(14, VNAction.ActionTypeEnum.Manual, (int)actionEventType.deprovisioning);
            Resource(501, 13, (int)VNAsset.AssetProvisionStatus.Deprovisioned, 0);
            Sql("MqCenAssets", "INSERT INTO tblActRes (nActID, nResID, nStatus) VALUES (14, 501, 22)");
            // Passing null for both stores still works here. Only action 13's link status matches
            // Deprovisioned, so only 13 is queued, and resource 501 itself moves to
            // DeprovisionFailed.
            _engine.AddActionsToBeExecutedByResource(null, null, 501, (int)VNAsset.AssetProvisionStatus.Deprovisioned, actionEventType.deprovisioning, this);
            Assert.Equal(VNAction.ExecutionStatus.Pending, ExecStatus(13));
            Assert.Equal(VNAction.ExecutionStatus.NotQueued, ExecStatus(14));
            Assert.Equal((int)VNAsset.AssetProvisionStatus.DeprovisionFailed, ResourceStatus(501));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("NULL")]
        public void EndedJob_WhileAnotherIsActive_ReleasesOnlyTheEndedJobsOwnResources(string otherJobStatus)
        {
            Job(ENDED_JOB, 1, DateTime.Now.AddMinutes(-1));
            Job(OTHER_JOB, 2, DateTime.Now.AddYears(1), otherJobStatus);
            // Roles 7 and 1 are the ended job's position and title, 3 the department both jobs
            // share, 8 the other job's position; resources 502 to 505 pair with actions 30 to 33.
            int[] roles = { ENDED_JOB, 1, 3, OTHER_JOB };
            for (int i = 0; i < roles.Length; i++)
            {
                Action(30 + i, VNAction.ActionTypeEnum.Command, (int)VNAction.EventTypeEnum.Status, "true");
                Resource(502 + i, 30 + i, (int)VNAsset.AssetProvisionStatus.Deprovisioned, roles[i]);
            }
            _engine.ExecuteActions(_session);
            // The ended job's position and its own title go; the department it shares and the other job stay.
            Assert.Equal(new[] { VNAction.ExecutionStatus.Terminated, VNAction.ExecutionStatus.Terminated, VNAction.ExecutionStatus.NotQueued, VNAction.ExecutionStatus.NotQueued },
                new[] { ExecStatus(30), ExecStatus(31), ExecStatus(32), ExecStatus(33) });
            // Resource 503 under the ended title is deprovisioned; 504 under the shared department
            // keeps its starting 22.
            Assert.Equal((int)VNAsset.AssetProvisionStatus.Deprovisioned, ResourceStatus(503));
            Assert.Equal(22, ResourceStatus(504));
            // The employee can still log in while another job remains.
            Assert.Equal(-1, Convert.ToInt32(Value("MqCenUsers", "SELECT Can_Log_In FROM tblUser WHERE nID = " + EMP)));
        }

        [Fact]
        public void PendingActions_StartAfterTheirPrerequisiteAndNotBeforeTheirStartDate()
        {
            Sql("MqCenConfig", "UPDATE tblDts SET ExecuteMode = '0' WHERE nID = 1"); // Unknown runs as Bulk
            // Action 20 is manual, 21 waits for 20, and 22 may not start until tomorrow; all three
            // are queued directly.
            Action(20, VNAction.ActionTypeEnum.Manual, 1);
            Action(21, VNAction.ActionTypeEnum.Command, 1, "true", prev: 20);
            Action(22, VNAction.ActionTypeEnum.Command, 1, "true", startInDays: 1);
            new ExecutableActions(_session).AddToBeExecuted(new[] { 20, 21, 22 });

            _engine.ExecuteActions(_session);
            // A manual action stays Running until its Action_Result is set, so 21 stays Pending.
            Assert.Equal(VNAction.ExecutionStatus.Running, ExecStatus(20));
            Assert.Equal(VNAction.ExecutionStatus.Pending, ExecStatus(21));

            // With Action_Result 1 the next run ends 20 and runs 21 in the same pass, while 22
            // waits for its start date.
            Sql("MqCenActions", "UPDATE tblDts SET Action_Result = 1 WHERE nID = 20");
            _engine.ExecuteActions(_session);
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(20));
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(21));
            Assert.Equal(VNAction.ExecutionStatus.Pending, ExecStatus(22));
        }

        [Fact]
        public void HelpDeskAction_OpensATicket_AndEndsWhenItIsClosed()
        {
            Action(40, VNAction.ActionTypeEnum.HelpDesk, 1);
            new ExecutableActions(_session).AddToBeExecuted(new[] { 40 });
            _engine.ExecuteActions(_session);
            // A second run while the action is Running must not open another ticket.
            _engine.ExecuteActions(_session);
            Assert.Equal(VNAction.ExecutionStatus.Running, ExecStatus(40));
            DataTable ticket = Sql("MqCenHelpDesk", "SELECT nID, Description, Status, Action_ID FROM tblDts");
            Assert.Single(ticket.Rows);
            // The ticket's description is the action's with %UserName% filled, its status is 1,
            // and it links back to action 40.
            Assert.Equal(new object[] { "Account emp", 1, 40 }, new[] { ticket.Rows[0][1], ticket.Rows[0][2], ticket.Rows[0][3] });

            // Status 2 on the ticket lets the next run end the action.
            Sql("MqCenHelpDesk", "UPDATE tblDts SET Status = 2");
            _engine.ExecuteActions(_session);
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(40));
        }

        [Fact]
        public void EmailAction_QueuesItsMailForTheMailService()
        {
            // For an email action Command holds the recipient, placeholder included.
            Action(60, VNAction.ActionTypeEnum.Email, 1, "%UserName%@mail.test");
            new ExecutableActions(_session).AddToBeExecuted(new[] { 60 });
            _engine.ExecuteActions(_session);
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(60));
            // The mail is queued in the help-desk project's outgoing queue, with the action's name
            // as subject and its filled description as body.
            MqBaseMail mail = Assert.Single(new OutgoingMailQueue(_session.Projects.Get(VNProject.ProjTemplate.HDTicket)).GetAll());
            Assert.Equal(new[] { "emp@mail.test", "Action 60", "Account emp" }, new[] { mail.Recipients, mail.Subject, mail.BodyText });
        }

        [Fact]
        public void DirectoryActions_DisableTheAccountAndAddItToTheGroup()
        {
            // The tests' directory server of .ci/ldap on loopback, bound anonymously (README, 001).
            const string root = "dc=mqcen,dc=test", server = "LDAP://127.0.0.1:3389/";
            // Config record 1 points at the test directory with empty credentials.
            Sql("MqCenConfig", "UPDATE tblDts SET ADServer = '" + server + root + "', ADUsername = '', ADPassword = '' WHERE nID = 1");
            using (DirectoryEntry staff = new DirectoryEntry(server + "ou=Staff," + root, "", ""))
            {
                // An enabled account (userAccountControl 512) and a group.
                DirectoryEntry user = NewEntry(staff, "cn=emp", new[] { "user", "securityPrincipal" }, "sn", "emp", "sAMAccountName", "emp", "userAccountControl", "512");
                DirectoryEntry group = NewEntry(staff, "cn=Staff", new[] { "group" });
                try
                {
                    Action(70, VNAction.ActionTypeEnum.AD, 1, "Disable %UserName%");
                    Action(71, VNAction.ActionTypeEnum.AD, 1, "AddToGroup %UserName% Staff");
                    new ExecutableActions(_session).AddToBeExecuted(new[] { 70, 71 });
                    _engine.ExecuteActions(_session);
                    Assert.Equal(new[] { VNAction.ExecutionStatus.Terminated, VNAction.ExecutionStatus.Terminated }, new[] { ExecStatus(70), ExecStatus(71) });
                    user.RefreshCache();
                    group.RefreshCache();
                    // Disabling adds the disabled flag 2 to userAccountControl: 512 + 2 = 514.
                    Assert.Equal("514", user.Properties["userAccountControl"].Value.ToString());
                    // The group's member attribute holds the user's full distinguished name.
                    Assert.Equal("cn=emp,ou=Staff," + root, group.Properties["member"].Value);
                }
                finally
                {
                    // Both entries are removed even if an assertion fails, so the next run can add
                    // them again.
                    user.DeleteTree();
                    group.DeleteTree();
                }
            }
        }

        /// <summary>
        /// Adds the entry of the classes under the parent, with the attributes (name, value, ...).
        /// </summary>
        private static DirectoryEntry NewEntry(DirectoryEntry parent, string name, string[] classes, params string[] attributes)
        {
            // The first class is the schema class for Children.Add, and every class, the first
            // included, also goes into objectClass.
            DirectoryEntry entry = parent.Children.Add(name, classes[0]);
            foreach (string c in classes)
                entry.Properties["objectClass"].Add(c);
            // attributes must come as name/value pairs, since each step reads attributes[i + 1].
            for (int i = 0; i < attributes.Length; i += 2)
                entry.Properties[attributes[i]].Value = attributes[i + 1];
            // Nothing reaches the directory until CommitChanges.
            entry.CommitChanges();
            return entry;
        }

        [Fact]
        public void ExpiredResource_GetsItsActionsOnce_AndStaysInItsFinalStatus()
        {
            Action(52, VNAction.ActionTypeEnum.Command, (int)VNAction.EventTypeEnum.Status, "true");
            // Resource 520's action is linked for status Expired, and its expiration date is set
            // to yesterday.
            Resource(520, 52, (int)VNAsset.AssetProvisionStatus.Expired, 0);
            Sql("MqCenAssets", "UPDATE tblDts SET Expiration_Date = '" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + "' WHERE nID = 520");
            // Over three runs the resource is deprovisioned on the first and stays so, and action
            // 52 has one execution row throughout.
            for (int cycle = 0; cycle < 3; cycle++)
            {
                _engine.ExecuteActions(_session);
                Assert.Equal((int)VNAsset.AssetProvisionStatus.Deprovisioned, ResourceStatus(520));
                Assert.Equal(1L, Convert.ToInt64(Value("MqCenActions", "SELECT COUNT(*) FROM tblActionExec WHERE nActionID = 52")));
                Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(52));
            }
        }

        [Fact]
        public void RequestedResource_IsProvisionedWhenItsActionsAndTheHiringApprovalAreDone()
        {
            Action(50, VNAction.ActionTypeEnum.Command, (int)VNAction.EventTypeEnum.Status, "true");
            Action(51, VNAction.ActionTypeEnum.Approval, (int)actionEventType.provisioning);
            // Command 50 is linked to resource 510 for status Provisioned; 51 is a provisioning
            // approval; the resource starts Requested.
            Resource(510, 50, (int)VNAsset.AssetProvisionStatus.Provisioned, 0, (int)VNAsset.AssetProvisionStatus.Requested);
            _engine.AddActionsToBeExecuted(ActionsStore, ActionsStore, EMP, actionEventType.provisioning, this);

            _engine.ExecuteActions(_session);
            Assert.Equal(VNAction.ExecutionStatus.Terminated, ExecStatus(50));
            // The command is done but the approval isn't, so the resource waits at Provisioning.
            Assert.Equal((int)VNAsset.AssetProvisionStatus.Provisioning, ResourceStatus(510));

            // Approving 51 lets the next run move the resource to Provisioned.
            Sql("MqCenActions", "UPDATE tblDts SET Action_Result = 1 WHERE nID = 51");
            _engine.ExecuteActions(_session);
            Assert.Equal((int)VNAsset.AssetProvisionStatus.Provisioned, ResourceStatus(510));
        }
    }
}
