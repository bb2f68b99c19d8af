/*
 * Writes timestamped lines to a text log and filters entries that are not errors by a numeric
 * level. Every public Log method passes its entry to Write. Write drops the entry if its level is
 * above CurrentLogLevel, unless its kind is Error, and otherwise appends one line to the file
 * under _lock. PushLevel and PopLevel save and restore CurrentLogLevel on a stack, so a caller can
 * change the detail for one span of work.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// The program's log. Levels are numbers: the higher the level, the more detail is written.
    /// Messages go to the file named by MQCEN_LOG, or MqCenCore.log in the temp folder.
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>
        /// Level names in use; several names share one number.
        /// </summary>
        public static class EventLogLevel
        {
            /// <summary>
            /// As CurrentLogLevel, 0 lets through Error entries and nothing that is logged at level
            /// 1 or above.
            /// </summary>
            public const int LogNoInformation = 0;
            public const int Always = 1, Critical = 1, Error = 1, Errors = 1, Fatal_Errors = 1, Program_Errors = 1,
                MqDevError = 1, FailureAudit = 1, Minimal = 1, logEventLogLevelMinimum = 1;
            public const int Warning = 2, Warnings = 2, LogWarning = 2, Standard_Events = 2, Core = 2, Basic = 2,
                LOW = 2, Low = 2;
            public const int Information = 3, Info = 3, Informational = 3, LogInformation = 3, Normal = 3, Display = 3,
                MEDIUM = 3, Medium = 3, logEventLogLevelMedium = 3;
            public const int Informational1 = 4, InfoSublevel1 = 4, Detailed = 4, LogVerbose = 4, Verbose = 4,
                logEventLogLevelHigh = 4;
            public const int InfoSublevel2 = 5, Detail_02 = 5, Debug = 5, DEBUG = 5, DebugApp = 5, DebugRules = 5,
                TraceFlow = 5, ExtraLog = 5, LogIfErrorOrDebugCurrent = 5;
            public const int DebugDetail = 6, LogIfErrorDebugOrDetailedDebug = 6, LogIfWarningDebugOrDetailedDebug = 6;
            /// <summary>
            /// 128 is far above the highest named level, 6, so as CurrentLogLevel it lets every
            /// entry with a named level through.
            /// </summary>
            public const int All = 128, ALL = 128;
        }

        /// <summary>
        /// One lock guards both the level stack and the file append, so a push, a pop and a write
        /// from different threads never overlap.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Holds earlier values of CurrentLogLevel, with the most recent on top. Only PushLevel
        /// adds to it and only PopLevel takes from it.
        /// </summary>
        private static readonly Stack<int> _levels = new Stack<int>();

        public static string Source { get; set; } = "MqCenCore";
        /// <summary>
        /// Starts at 3, so Debug entries (level 5), such as the Profiler's, are dropped until the
        /// level is raised to 5 or more.
        /// </summary>
        public static int CurrentLogLevel { get; private set; } = EventLogLevel.Information;

        /// <summary>
        /// Sets the level without the lock and leaves the stack alone, so a later PopLevel with
        /// saved levels overwrites this value.
        /// </summary>
        public static void SetLogLevel(int level)
        {
            CurrentLogLevel = level;
        }

        /// <summary>
        /// For example, at level 3 PushLevel(5) lets Debug entries through, and the matching
        /// PopLevel returns the level to 3.
        /// </summary>
        public static void PushLevel(int level)
        {
            lock (_lock)
            {
                _levels.Push(CurrentLogLevel);
                CurrentLogLevel = level;
            }
        }

        public static void PopLevel()
        {
            lock (_lock)
            {
                // A PopLevel with no matching push leaves the level as it is instead of throwing
                // on the empty stack.
                if (_levels.Count > 0)
                    CurrentLogLevel = _levels.Pop();
            }
        }

        /// <summary>
        /// The kind is Error, so evLogLevel never filters this entry. A null exception gives a null
        /// message, which is written as nothing after the colon.
        /// </summary>
        public static void LogError(Exception ex, int evLogLevel = EventLogLevel.Error)
        {
            Write("Error", ex?.ToString(), evLogLevel, null);
        }

        public static void LogError(Exception ex, string method)
        {
            Write("Error", ex?.ToString(), EventLogLevel.Error, method);
        }

        public static void LogError(string message, int evLogLevel = EventLogLevel.Error)
        {
            Write("Error", message, evLogLevel, null);
        }

        public static void LogWarning(string message, int evLogLevel = EventLogLevel.Warning)
        {
            Write("Warning", message, evLogLevel, null);
        }

        public static void LogInformation(string message, int evLogLevel = EventLogLevel.Information, string method = null)
        {
            Write("Information", message, evLogLevel, method);
        }

        /// <summary>
        /// Logged at level 5, so it only appears once CurrentLogLevel is 5 or higher.
        /// </summary>
        public static void LogInformationDebug(string message)
        {
            Write("Information", message, EventLogLevel.Debug, null);
        }

        private static void Write(string kind, string message, int level, string method)
        {
            // Errors are always written; other entries only up to the current level.
            if (kind != "Error" && level > CurrentLogLevel)
                return;
            try
            {
                // The variable is read on every call, so changing MQCEN_LOG sends later entries to
                // the new file.
                string path = Environment.GetEnvironmentVariable("MQCEN_LOG");
                if (String.IsNullOrEmpty(path))
                    path = Path.Combine(Path.GetTempPath(), "MqCenCore.log");
                // Produces "time Source Kind [method]: message" plus a newline. The bracketed part
                // appears only when method is not null.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Source + " " + kind +
                    (method != null ? " [" + method + "]" : "") + ": " + message + Environment.NewLine;
                lock (_lock)
                    File.AppendAllText(path, line);
            }
            catch (Exception)
            {
                // The log must never stop the caller.
            }
        }
    }
}
