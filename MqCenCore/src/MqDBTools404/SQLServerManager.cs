using System;
using System.IO;
using MqUtilsNET;

namespace MqDBTools404
{
    /// <summary>
    /// Where the database server is. The settings file is MqCenServer.ini beside the assembly, or
    /// the file named by the environment variable MQCEN_SERVER_INI.
    /// </summary>
    public static class SQLServerManager
    {
        public static string SettingsFile
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("MQCEN_SERVER_INI");
                if (String.IsNullOrEmpty(path))
                    path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SQLServerManager).Assembly.CodeBase).LocalPath), "MqCenServer.ini");
                return path;
            }
        }

        /// <summary>
        /// The connection string of a database on the configured server; no database gives a
        /// server-level connection.
        /// </summary>
        public static string ConnectionString(string database)
        {
            return ConnectionString(database, SettingsFile);
        }

        /// <summary>
        /// The same, with the server taken from another settings file.
        /// </summary>
        public static string ConnectionString(string database, string settingsFile)
        {
            VNIniMgr ini = new VNIniMgr(String.IsNullOrEmpty(settingsFile) ? SettingsFile : settingsFile);
            string conn = "Server=" + ini.Read("Host", "Server") + ";Port=" + ini.Read("Port", "Server") +
                ";User Id=" + ini.Read("User", "Server") + ";Password=" + ini.Read("Password", "Server");
            if (!String.IsNullOrEmpty(database))
                conn += ";Database=" + database;
            return conn;
        }

        /// <summary>
        /// The encoded password is not decoded here: the server's account comes from the settings
        /// file, so the value is handed back as it is.
        /// </summary>
        public static string GetVZP(string encoded)
        {
            return encoded;
        }
    }
}
