// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which this
// platform lacks. The installed services and the exe each one runs are the [Services] entries of
// MqCenServices.ini beside the library, or of the file named by the environment variable
// MQCEN_SERVICES_INI (Name=exe, relative to that file's folder). A service starts as its exe under
// mono-service with a lock file (<Name>.lock in the temp folder, holding its process id) and stops
// by that lock file. A service that is not listed, or whose exe is missing, is not installed:
// asking for it throws InvalidOperationException, as the service manager does.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MqCenCore;
using MqUtilsNET;

namespace ServiceManager
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string _lockFile;

        public ServiceController(string name)
        {
            ServiceName = name;
            _lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
        }

        public string ServiceName { get; }

        /// <summary>
        /// Running while the lock file names a live process.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                InstalledExe();
                string pid = File.Exists(_lockFile) ? File.ReadAllText(_lockFile).Trim() : "";
                return pid != "" && Directory.Exists("/proc/" + pid) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// For a stopped service: a lock file left by a service that ended is removed first, as
        /// mono-service does not start over one.
        /// </summary>
        public void Start()
        {
            string exe = InstalledExe();
            File.Delete(_lockFile);
            Run("mono-service", "\"-l:" + _lockFile + "\" \"-d:" + Path.GetDirectoryName(exe) + "\" \"-n:" + ServiceName + "\" \"" + exe + "\"");
        }

        /// <summary>
        /// mono-service stops the service on SIGTERM and removes the lock file.
        /// </summary>
        public void Stop()
        {
            InstalledExe();
            Run("kill", "-TERM " + File.ReadAllText(_lockFile).Trim());
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != status)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Service " + ServiceName + " did not become " + status + " within " + timeout + ".");
                Thread.Sleep(100);
            }
            // A service stopped before mono-service has set up its signal handling ends without
            // removing its lock file, which would keep mono-service from starting it again.
            if (status == ServiceControllerStatus.Stopped)
                File.Delete(_lockFile);
        }

        private string InstalledExe()
        {
            string ini = Environment.GetEnvironmentVariable("MQCEN_SERVICES_INI");
            if (String.IsNullOrEmpty(ini))
                ini = Path.Combine(VIZORInstallationPaths.InstallFolder(), "MqCenServices.ini");
            string exe = new VNIniMgr(ini).Read(ServiceName, "Services");
            if (exe == "" || !File.Exists(exe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ini)), exe)))
                throw new InvalidOperationException("Service " + ServiceName + " is not installed.");
            return exe;
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }
}
