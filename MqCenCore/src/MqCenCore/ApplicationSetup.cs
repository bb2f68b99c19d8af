using System.IO;
using CyneZo;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Sets up the program's data on the configured server.
    /// </summary>
    public class ApplicationSetup
    {
        /// <summary>
        /// Creates every database of the script folders that ship in Databases beside the library;
        /// a database that already exists is left as it is (VNDBScripter logs it).
        /// </summary>
        public void ForceSetup()
        {
            string server = new VNIniMgr(SQLServerManager.SettingsFile).Read("Host", "Server");
            new VNDBScripter().CreateDBsFromFolder(Path.Combine(VIZORInstallationPaths.InstallFolder(), "Databases"), server);
        }
    }
}
