using System;
using System.IO;
using System.Linq;
using CyneZo;
using MqDBTools404;

// The tests share the program's databases on the test server, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh database made by VNDBScripter from the scripts shipped with the code, under a name
    /// of its own; dropped again on Dispose.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public readonly string Name = "test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly VNDataStore Store;

        public TestDatabase(string scriptsFolder = "MqCenDef", string extraDataFile = null)
        {
            string root = Path.Combine(Path.GetTempPath(), Name);
            string folder = Path.Combine(root, scriptsFolder);
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases", scriptsFolder), folder);
            File.WriteAllText(Path.Combine(folder, "DBInfo.ini"), "[DBInfo]\nName=" + Name + "\n");
            if (extraDataFile != null)
                File.Copy(extraDataFile, Path.Combine(folder, "Data", Path.GetFileName(extraDataFile)));
            Created = new VNDBScripter().CreateDBsFromFolder(root, "127.0.0.1");
            Directory.Delete(root, true);
            Store = new VNDataStore(SQLServerManager.ConnectionString(""), Name);
        }

        public bool Created { get; }

        internal static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            new CMqDataStore(SQLServerManager.ConnectionString("")).ExecuteNonQuery("DROP DATABASE IF EXISTS [" + Name + "]");
        }
    }

    /// <summary>
    /// The program's own databases, made afresh on the test server from the scripts shipped with
    /// the code.
    /// </summary>
    public sealed class ProgramDatabases
    {
        public static readonly string[] Names = { "MqCenDef", "MqCenUsers", "MqCenAssets", "MqCenConfig", "MqCenActions", "MqCenHelpDesk", "MqCenChange", "Licenses_mdb", "MqCenAccounts" };

        public ProgramDatabases()
        {
            CMqDataStore server = new CMqDataStore(SQLServerManager.ConnectionString(""));
            foreach (string name in Names)
                server.ExecuteNonQuery("DROP DATABASE IF EXISTS [" + name + "]");
            Created = new VNDBScripter().CreateDBsFromFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases"), "127.0.0.1");
        }

        public bool Created { get; }
    }

    /// <summary>
    /// A web application served by the README's start command (WebHost.exe on its folder) on a
    /// free loopback port, on the program's databases made afresh, working as the service user of
    /// a logon file of the test's own; the host logs to Log.
    /// </summary>
    public class WebAppHost : IDisposable
    {
        private readonly System.Diagnostics.Process _host;
        private readonly string _logon = Path.GetTempFileName();
        public readonly string Log = Path.GetTempFileName();
        public readonly string Url;

        protected WebAppHost(params string[] site)
        {
            Xunit.Assert.True(new ProgramDatabases().Created);
            File.WriteAllText(_logon, "[LogonInfo]\nUser=MqService\nCenSessionFile=" + SQLServerManager.SettingsFile + "\n");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MqCenCore.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono",
                "WebHost.exe \"" + Path.Combine(new[] { root }.Concat(site).ToArray()) + "\" " + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MQCEN_LOGON_INFO"] = _logon;
            start.EnvironmentVariables["MQCEN_LOG"] = Log;
            start.EnvironmentVariables["MQCEN_SERVER_INI"] = SQLServerManager.SettingsFile;
            _host = System.Diagnostics.Process.Start(start);
            _host.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _host.Kill();
            _host.WaitForExit();
            File.Delete(_logon);
            File.Delete(Log);
        }
    }
}
