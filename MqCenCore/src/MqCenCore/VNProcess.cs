using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The processes of this machine, their command lines read from the operating system (/proc).
    /// </summary>
    public static class VNProcess
    {
        /// <summary>
        /// Another running copy of this program: a process started by the same program as this
        /// one (the first word of the command line: the runtime, or the exe itself) whose command
        /// line names an exe of the same file name. A launcher (timeout, flock, a shell) that names
        /// the exe is no copy. Null when there is none.
        /// </summary>
        public static Process FindSameProcessRunningInstance()
        {
            int currentId = Process.GetCurrentProcess().Id;
            string exe = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            string starter = Path.GetFileName(CommandLineArgs(currentId).FirstOrDefault());
            foreach (Process process in Process.GetProcesses())
            {
                string[] args = CommandLineArgs(process.Id);
                if (process.Id != currentId && args.Length > 0 &&
                    String.Equals(Path.GetFileName(args[0]), starter, StringComparison.OrdinalIgnoreCase) &&
                    Array.Exists(args, arg => String.Equals(Path.GetFileName(arg), exe, StringComparison.OrdinalIgnoreCase)))
                {
                    return process;
                }
            }
            return null;
        }

        /// <summary>
        /// The command line the process was started with, its arguments joined by spaces.
        /// </summary>
        public static string GetRunningProcessCommandLine(int processId)
        {
            return String.Join(" ", CommandLineArgs(processId));
        }

        private static string[] CommandLineArgs(int processId)
        {
            try
            {
                return File.ReadAllText("/proc/" + processId + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex)
            {
                // A process that has ended meanwhile has no command line.
                MqEventLog.LogError(ex);
                return new string[0];
            }
        }
    }
}
