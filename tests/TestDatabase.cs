using System;
using System.IO;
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
}
