using System;
using System.IO;

using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The logon of a service: an INI file whose [LogonInfo] section names the User the service
    /// works as and the CenSessionFile, the server settings of the program's data (the settings
    /// file of the data layer when empty).
    /// </summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string path)
        {
            VNIniMgr ini = new VNIniMgr(path);
            User = ini.Read("User", "LogonInfo");
            CenSessionFile = ini.Read("CenSessionFile", "LogonInfo");
        }

        public string User { get; }
        public string CenSessionFile { get; }

        /// <summary>
        /// The file named by MQCEN_LOGON_INFO, or ServiceLogonInfo.ini beside the library.
        /// </summary>
        public static string GetServiceLogonInfoFile()
        {
            string path = Environment.GetEnvironmentVariable("MQCEN_LOGON_INFO");
            if (String.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(VNLogonInfoFile).Assembly.CodeBase).LocalPath), "ServiceLogonInfo.ini");
            return path;
        }
    }
}
