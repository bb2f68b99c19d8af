using System;
using System.Data;
using CyneZo;
using MqCenCore;
using MqCenInt;
using MqDBTools404;
using MqHRITActionExec;
using Xunit;

namespace Tests
{
    public class MqHRITActionExecTests : IClassFixture<ProgramDatabases>, IDisposable, MqCenX20.IMqCenApp
    {
        private const int EMP = 100, OTHER_JOB = 8, ENDED_JOB = 7;
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly MqHRITActionExec.MqHRITActionExec _engine = new MqHRITActionExec.MqHRITActionExec();

        public MqHRITActionExecTests(ProgramDatabases databases)
        {
            Assert.True(databases.Created);
            Sql("MqCenUsers", "INSERT INTO tblUser (nID, UserName, Status, Can_Log_In) VALUES (" + EMP + ", 'emp', 1, -1)");
        }

        public string ServerLocation
        {
            get { return ""; }
        }

        public void Dispose()
        {
            foreach (string table in new[] { "MqCenUsers.tblUser_Employment", "MqCenAssets.tblEmpRes", "MqCenAssets.tblActRes",
                                             "MqCenActions.tblDts", "MqCenActions.tblActionExec", "MqCenHelpDesk.tblDts" })
                Sql(table.Split('.')[0], "DELETE FROM " + table.Split('.')[1]);
            Sql("MqCenUsers", "DELETE FROM tblUser WHERE nID >= " + EMP);
            Sql("MqCenAssets", "DELETE FROM tblDts WHERE nID >= 500");
            Sql("MqCenConfig", "UPDATE tblDts SET ExecuteMode = NULL");
        }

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
            return t.Rows.Count == 0 ? null : t.Rows[0][0];
        }

        private static void Job(int position, int title, DateTime end)
        {
            Sql("MqCenUsers", "INSERT INTO tblUser_Employment (nID, Job_Position, Job_Title, Department, Unit, End_Date, End_Time) VALUES (" +
                EMP + ", " + position + ", " + title + ", 3, 4, '" + end.ToString("yyyy-MM-dd") + "', '1900-01-01 " + end.ToString("HH:mm:ss") + "')");
        }

        private static void Action(int id, VNAction.ActionTypeEnum type, int eventType, string command = "", int prev = 0, int startInDays = 0)
        {
            Sql("MqCenActions", "INSERT INTO tblDts (nID, Name, Action_Type, Event_Type, Employee_ID, PrevAction, EarliestStartDate, Command, Description) VALUES (" +
                id + ", 'Action " + id + "', " + (int)type + ", " + eventType + ", " + EMP + ", " + prev + ", '" +
                DateTime.Now.AddDays(startInDays).ToString("yyyy-MM-dd HH:mm:ss") + "', '" + command + "', 'Account %UserName%')");
        }

        private static void Resource(int id, int actionID, int status, int role)
        {
            Sql("MqCenAssets", "INSERT INTO tblDts (nID, Name, Status, nUsageType, tShowInSummary) VALUES (" + id + ", 'Res " + id + "', 22, 1, -1)");
            Sql("MqCenAssets", "INSERT INTO tblActRes (nActID, nResID, nStatus) VALUES (" + actionID + ", " + id + ", " + status + ")");
            Sql("MqCenAssets", "INSERT INTO tblEmpRes (nEmpID, nResID, nRoleID) VALUES (" + EMP + ", " + id + ", " + role + ")");
        }

        private static object ExecStatus(int actionID)
        {
            return Value("MqCenActions", "SELECT nStatus FROM tblActionExec WHERE nActionID = " + actionID);
        }

        private static int ResourceStatus(int id)
        {
            return Convert.ToInt32(Value("MqCenAssets", "SELECT Status FROM tblDts WHERE nID = " + id));
        }

        [Fact]
        public void ExecuteActions_EmployeeWhoseJobEnded_IsTerminatedAndDeprovisioned()
        {
            Job(ENDED_JOB, 1, DateTime.Now.AddDays(-1));
            Action(10, VNAction.ActionTypeEnum.Command, (int)actionEventType.deprovisioning, "echo off %UserName%");
            Resource(500, 10, 0, ENDED_JOB);

            _engine.ExecuteActions(_session);

            Assert.Equal((int)VNUser.UserStatus.Terminating, Convert.ToInt32(Value("MqCenUsers", "SELECT Employment_Status FROM tblUser_Employment")));
            Assert.Equal((int)VNUser.UserStatus.Terminated, Convert.ToInt32(Value("MqCenUsers", "SELECT Status FROM tblUser WHERE nID = " + EMP)));
            Assert.Equal((int)VNAction.ExecutionStatus.Terminated, Convert.ToInt32(ExecStatus(10)));
            Assert.Equal("Exit code 0: off emp", Value("MqCenActions", "SELECT tResult FROM tblActionExec"));
            Assert.Equal((int)VNAsset.AssetProvisionStatus.Deprovisioned, ResourceStatus(500));
        }
    }
}
