/*
 * Runs as a single-instance utility that chooses one of three jobs from its own command line:
 * stopping services and then killing named processes, starting services, or running application
 * setup and external connector installs. Main first checks for another running instance and, if
 * one exists, only logs and exits. Any exception from the chosen job is caught and logged, so the
 * process ends normally.
 */
using MqCenCore;
using MqCenCore.VIZORServices;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.IO;

namespace VNSetupNet
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Process otherProcess = VNProcess.FindSameProcessRunningInstance();
                if (otherProcess == null) // No other instance of this utility is running
                {
                    MqEventLog.LogInformation("Running first instance. Command:" + Environment.CommandLine, MqEventLog.EventLogLevel.DEBUG);

                    // How this .exe has been launched? 
                    string cmdLine = VNProcess.GetRunningProcessCommandLine(Process.GetCurrentProcess().Id).ToLower();
                    // IndexOf must be greater than zero, so a keyword at the very start is not
                    // counted. Because "stopsvc" is tested first, a command line holding both
                    // keywords stops services.
                    if (cmdLine.IndexOf("stopsvc") > 0)
                    {
                        // Services are stopped before the processes are killed.
                        StopStartServices(false);
                        KillProcesses();
                    }
                    else if (cmdLine.IndexOf("startsvc") > 0)
                    {
                        StopStartServices(true);
                    }
                    else // App Setup
                    {
                        RunAppSetupTasks();
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Exiting the current process since another instance is running. Current process:" + Environment.CommandLine);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        static void RunAppSetupTasks()
        {
            // The forced application setup runs before any connector is installed.
            new ApplicationSetup().ForceSetup();

            //Install External Connectors.    
            ExtConnectorSetup extConn = new ExtConnectorSetup();
            // Each connector is set up from its own subfolder of the data export folder, for
            // example DataExportFolder\SCCM.
            extConn.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "SCCM"));
            extConn.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "VAM"));
            extConn.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "Lansweeper"));
            extConn.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "Solarwinds"));
        }
     
        /// <summary>
        /// Start and stop both go through the services in the same fixed order. Each result is
        /// ignored, so a failure with one service does not skip the rest.
        /// </summary>
        static void StopStartServices(bool startServices)
        {
            StopStartService(startServices, "W3SVC");
            StopStartService(startServices, "VNIntegrationsService");
            StopStartService(startServices, MqIssueEngine.ServiceName);
            StopStartService(startServices, MqEvaluatorService.ServiceName);
            StopStartService(startServices, MqMailCheckService.ServiceName);
        }
      
        static bool StopStartService(bool startService, string serviceName)
        {
            WindowsService svc = new WindowsService(serviceName);
            bool statusUpdate = false;
            // The same 20-second limit is passed to every start and stop call.
            TimeSpan maxWaitTime = new TimeSpan(0, 0, 0, 20);
            if (startService)
            {
                MqEventLog.LogInformation("Start " + serviceName, MqEventLog.EventLogLevel.TraceFlow);
                statusUpdate = svc.Start(maxWaitTime, true);
            }
            else
            {
                MqEventLog.LogInformation("Stop " + serviceName, MqEventLog.EventLogLevel.TraceFlow);
                statusUpdate = svc.Stop(maxWaitTime, false);
            }
            return statusUpdate;
        }
       
        static void KillProcesses()
        {
            KillProcess("webvieweditor");
            KillProcess("MSAccess");

        }
        static void KillProcess(string name)
        {
            // Every running process with this name is returned. If none is found the loop does
            // nothing, and an exception from Kill ends the loop and is logged by Main.
            Process[] myProcesses = Process.GetProcessesByName(name);
            foreach (Process myProcess in myProcesses)
            {
                myProcess.Kill();
            }
        }

    }
}
