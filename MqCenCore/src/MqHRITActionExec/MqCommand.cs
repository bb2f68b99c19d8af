using System;
using System.Diagnostics;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// A command action: runs the action's Command (program, then its arguments; %Field% macros
    /// filled from the employee) as a local process and waits for it. The action terminates with
    /// the exit code and output as its result; a command that cannot be started leaves it Pending.
    /// </summary>
    public class MqCommand
    {
        public bool HandleRunCommand(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject project, VNAction action, MqDBTools404.CMqDataStore actionsDB, ExecutableActions.ExecuteMode mode)
        {
            try
            {
                string command = new MqMacroHelper().Resolve(action.Command, new MqCensusSessionCore(cenApp), action.EmployeeID).Trim();
                int space = command.IndexOf(' ');
                ProcessStartInfo info = new ProcessStartInfo(space < 0 ? command : command.Substring(0, space),
                                                             space < 0 ? "" : command.Substring(space + 1))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                MqEventLog.LogInformation("Action #" + action.ID + " runs: " + command);
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    action.SetExecStatus(new CyneZo.VNDataStore(actionsDB), VNAction.ExecutionStatus.Terminated,
                                         "Exit code " + process.ExitCode + ": " + output.Trim());
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
