/*
 * These tests drive the setup program as a separate mono process, running from a private copy in a
 * temp folder. SetupProgram is one class fixture shared by every test in VNSetupNetTests. Its
 * constructor copies and renames the database scripts once. Start and Run then launch the
 * executable with environment variables that send its data folder, log, server settings and
 * services list to paths chosen per run, and Dispose drops the renamed databases and deletes the
 * copy. The tests judge each run by its exit code, its log, the folders it leaves under Folder,
 * the mail service's lock file and the server's information_schema.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MqCenCore;
using MqCenCore.VIZORServices;
using MqDBTools404;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The setup program copied to a folder of its own, its databases renamed so that setup
    /// creates fresh ones; run with `mono VNSetupNet.exe`, no service installed.
    /// </summary>
    public sealed class SetupProgram : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own folder: "vnsetup_" plus the first 12 hex digits of a fresh
        /// GUID.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "vnsetup_" + Guid.NewGuid().ToString("N").Substring(0, 12));
        /// <summary>
        /// Holds one generated name for each subfolder of Databases, in the order GetDirectories
        /// returns them; Dispose drops every name listed here.
        /// </summary>
        public readonly List<string> Databases = new List<string>();

        public SetupProgram()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The scripts are copied so that the DBInfo.ini rewrites below change only this copy,
            // not the build output.
            TestDatabase.CopyFolder(Path.Combine(bin, "Databases"), Path.Combine(Folder, "Databases"));
            foreach (string file in Directory.GetFiles(bin, "*.dll"))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            foreach (string file in new[] { "VNSetupNet.exe", "VNSetupNet.exe.config", "MqCenServer.ini" })
                File.Copy(Path.Combine(bin, file), Path.Combine(Folder, file));
            foreach (string db in Directory.GetDirectories(Path.Combine(Folder, "Databases")))
            {
                Databases.Add("test_" + Guid.NewGuid().ToString("N").Substring(0, 12));
                // Overwriting DBInfo.ini makes setup create this script set under the fresh name,
                // and Databases[Count - 1] is the name just added.
                File.WriteAllText(Path.Combine(db, "DBInfo.ini"), "[DBInfo]\nName=" + Databases[Databases.Count - 1] + "\n");
            }
        }

        /// <summary>
        /// Data folder and log of a run are Folder/name and Folder/name.log; with mailCheck, 007's
        /// MqMailCheck is the installed service; a launcher ("timeout 120 ") starts mono.
        /// </summary>
        public Process Start(string args, string name, string serverIni = null, bool mailCheck = false, string launcher = "")
        {
            // For example, launcher "timeout 120 " splits into ["timeout", "120", "mono"], so
            // timeout is started with "120 mono" before the exe path. With an empty launcher, run
            // is just ["mono"] and the joined rest is empty.
            string[] run = (launcher + "mono").Split(' ');
            ProcessStartInfo psi = new ProcessStartInfo(run[0], String.Join(" ", run.Skip(1)) + " \"" + Path.Combine(Folder, "VNSetupNet.exe") + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["MQCEN_DATA"] = Path.Combine(Folder, name);
            psi.EnvironmentVariables["MQCEN_LOG"] = Path.Combine(Folder, name + ".log");
            psi.EnvironmentVariables["MQCEN_SERVER_INI"] = serverIni ?? SQLServerManager.SettingsFile;
            // Without mailCheck, the services list points to none.ini, a file nothing here
            // creates, so no service counts as installed.
            psi.EnvironmentVariables["MQCEN_SERVICES_INI"] = mailCheck ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MqCenServices.ini") : Path.Combine(Folder, "none.ini");
            return Process.Start(psi);
        }

        public int Run(string args, string name, bool mailCheck = false, string launcher = "")
        {
            using (Process process = Start(args, name, null, mailCheck, launcher))
            {
                // The run must end within 60 seconds. Otherwise the assertion fails before
                // ExitCode is read, since that property cannot be read from a process that is
                // still running.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Whether mono-service runs the mail service: its lock file names a live process.
        /// </summary>
        public static bool MailCheckRuns()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), MqMailCheckService.ServiceName + ".lock");
            // The lock file holds a process id, and /proc/<id> exists only while that process
            // lives, so a stale lock file reads as not running.
            return File.Exists(lockFile) && Directory.Exists("/proc/" + File.ReadAllText(lockFile).Trim());
        }

        public string Log(string name)
        {
            string log = Path.Combine(Folder, name + ".log");
            // A missing log gives an empty string, so the log assertions fail cleanly instead of
            // throwing.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public void Dispose()
        {
            // IF EXISTS lets Dispose pass over databases that no test run created.
            foreach (string db in Databases)
                new CMqDataStore(SQLServerManager.ConnectionString("")).ExecuteNonQuery("DROP DATABASE IF EXISTS [" + db + "]");
            Directory.Delete(Folder, true);
        }
    }

    public class VNSetupNetTests : IClassFixture<SetupProgram>
    {
        /// <summary>
        /// Folder names that setup is expected to create under DataExport in its data folder.
        /// </summary>
        private static readonly string[] Connectors = { "SCCM", "VAM", "Lansweeper", "Solarwinds" };
        private readonly SetupProgram _program;

        public VNSetupNetTests(SetupProgram program)
        {
            _program = program;
        }

        [Fact]
        public void Setup_CreatesTheDatabasesAndTheConnectorFolders_AlsoStartedThroughALauncher()
        {
            // The timeout launcher makes mono a child of another program rather than of the test
            // process.
            Assert.Equal(0, _program.Run("", "setup", false, "timeout 120 "));

            foreach (string db in _program.Databases)
            {
                // The database name goes in as a parameter, and each database must have at least
                // one table.
                object tables = new CMqDataStore(SQLServerManager.ConnectionString("")).ExecuteScalar(
                    "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db", new[] { new KeyValuePair<string, object>("@db", db) });
                Assert.True(Convert.ToInt32(tables) > 0, db);
            }
            foreach (string connector in Connectors)
                Assert.True(Directory.Exists(Path.Combine(_program.Folder, "setup", "DataExport", connector)), connector);
        }

        [Fact]
        public void StopSvc_StopsTheServicesThenKillsTheEditors()
        {
            Assert.Equal(0, _program.Run("startsvc", "started", true));
            Assert.True(SetupProgram.MailCheckRuns());
            // A process named webvieweditor; the switch is matched in any case.
            string editor = Path.Combine(_program.Folder, "webvieweditor");
            // A copy of sleep gives a process named webvieweditor; its argument of 60 keeps it
            // alive well past the stop run.
            File.Copy("/bin/sleep", editor);
            using (Process running = Process.Start(editor, "60"))
            {
                Assert.Equal(0, _program.Run("StopSvc", "stop", true));
                bool killed = running.WaitForExit(5000);
                // The editor is killed before the assertion, so a failing test leaves no stray
                // process.
                if (!killed)
                    running.Kill();
                Assert.True(killed);
            }
            Assert.False(SetupProgram.MailCheckRuns());
            // No lock file is left behind, which would keep mono-service from starting it again.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), MqMailCheckService.ServiceName + ".lock")));
            AssertTheOthersReportedNotInstalled(_program.Log("stop"));
        }

        [Fact]
        public void StartSvc_StartsTheMailServiceUnderMonoService_AndRunsNoSetup()
        {
            try
            {
                Assert.Equal(0, _program.Run("startsvc", "start", true));
                Assert.True(SetupProgram.MailCheckRuns());
                AssertTheOthersReportedNotInstalled(_program.Log("start"));
                // The missing "start" data folder shows that startsvc did not also run setup.
                Assert.False(Directory.Exists(Path.Combine(_program.Folder, "start")));
            }
            finally
            {
                // Stopping in finally keeps a running mail service and its lock file from carrying
                // over into other tests.
                _program.Run("stopsvc", "cleanup", true);
            }
        }

        [Fact]
        public void ServicesNotInstalled_AreReportedAndSkipped()
        {
            // mailCheck is off here, so the services list is empty and even the mail service is
            // reported as not installed.
            Assert.Equal(0, _program.Run("startsvc", "none"));
            Assert.Contains("Service " + MqMailCheckService.ServiceName + " is not installed.", _program.Log("none"));
            Assert.False(SetupProgram.MailCheckRuns());
        }

        [Fact]
        public void SecondCopy_ExitsWithoutRunningItsJob()
        {
            // The first copy runs setup against a server that never answers; once it has connected,
            // it is past its own check and busy.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener accepts connections but never replies. AcceptTcpClient below blocks
            // until the first copy connects, so the second copy starts only after the first is
            // past its instance check.
            silent.Start();
            string serverIni = Path.Combine(_program.Folder, "silent.ini");
            File.WriteAllText(serverIni, "[Server]\nHost=127.0.0.1\nPort=" + ((IPEndPoint)silent.LocalEndpoint).Port + "\nUser=mqcen\nPassword=mqcen\n");
            using (Process first = _program.Start("", "first", serverIni))
            using (silent.AcceptTcpClient())
            {
                Assert.Equal(0, _program.Run("", "second"));
                Assert.Contains("another instance is running", _program.Log("second"));
                // The first copy still running shows that the second one exited on its own rather
                // than waiting for it.
                Assert.False(first.HasExited);
                first.Kill();
                first.WaitForExit();
            }
            silent.Stop();

            // No "second" data folder shows the second copy did none of its setup work.
            Assert.False(Directory.Exists(Path.Combine(_program.Folder, "second")));
        }

        [Fact]
        public void GetRunningProcessCommandLine_ReadsAnotherProcessesCommandLine()
        {
            // Once it has written its line, the shell runs with its own command line; it ends when
            // its input closes.
            ProcessStartInfo psi = new ProcessStartInfo("sh", "-c \"echo ready; read x\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            using (Process shell = Process.Start(psi))
            {
                Assert.Equal("ready", shell.StandardOutput.ReadLine());
                // The expected text is the arguments joined by spaces, without the quotes used in
                // the start string. EndsWith allows for whatever comes before the word sh.
                Assert.EndsWith("sh -c echo ready; read x", VNProcess.GetRunningProcessCommandLine(shell.Id));
                shell.StandardInput.Close();
                shell.WaitForExit();
            }
        }

        private static void AssertTheOthersReportedNotInstalled(string log)
        {
            // Only the mail service is installed in these runs, so each other service must be
            // logged as not installed and the mail service must not be.
            foreach (string service in new[] { "W3SVC", "VNIntegrationsService", MqIssueEngine.ServiceName, MqEvaluatorService.ServiceName })
                Assert.Contains("Service " + service + " is not installed.", log);
            Assert.DoesNotContain("Service " + MqMailCheckService.ServiceName + " is not installed.", log);
        }
    }
}
