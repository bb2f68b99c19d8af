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

        public static string DataFolder()
        {
            string data = Environment.GetEnvironmentVariable("MQCEN_DATA");
            return String.IsNullOrEmpty(data) ? InstallFolder() : data;
        }

        /// <summary>
        /// The folder of the data-export connectors (005), one subfolder each.
        /// </summary>
        public static string DataExportFolder()
        {
            return Path.Combine(DataFolder(), "DataExport");
        }

        /// <summary>
        /// The folder where files to import are dropped, one subfolder per import rule ID.
        /// </summary>
        public static string ExternalImportsFolder()
        {
            return Path.Combine(DataFolder(), "Import Files");
        }

        public static string AttachmentsFolder()
        {
            return Path.Combine(DataFolder(), "Attachments");
        }
    }
}
