using System;
using System.IO;

namespace MqCenCore
{
    /// <summary>
    /// Where the program and its data are. The data folders lie under the folder named by the
    /// environment variable MQCEN_DATA, by default the folder that holds the library.
    /// </summary>
    public static partial class VIZORInstallationPaths
    {
        public static string InstallFolder()
        {
            return Path.GetDirectoryName(new Uri(typeof(VIZORInstallationPaths).Assembly.CodeBase).LocalPath);
        }

        /// <summary>
        /// The folder of the data-export connectors (005), one subfolder each.
        /// </summary>
        public static string DataExportFolder()
        {
            string data = Environment.GetEnvironmentVariable("MQCEN_DATA");
            return Path.Combine(String.IsNullOrEmpty(data) ? InstallFolder() : data, "DataExport");
        }
    }
}
