/*
 * Maps a command word to one importer or PowerSchool connector call on a trusted session. The
 * import commands then print the Log field of every import rule of the matching entity and source
 * type. The two PowerSchool reports instead wait for the session to close and point to the
 * program's log. Any command not listed falls through to the extension test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MqCenCore;
using RecordImporter;

namespace Examples
{
    /// <summary>
    /// Plays the scheduler that runs the import rules that are due (nothing in the tree does): opens
    /// the service's session from its logon-info file and starts an importer; each importer picks its
    /// own rules. Afterwards the log of each of the importer's rules is printed.
    /// </summary>
    public static class Imports
    {
        /// <summary>
        /// The bracketed words are optional arguments that Run reads from args: "force" for the
        /// importers, and a query text for powerschool-count.
        /// </summary>
        public const string Usage =
            "  excel-users [force]     users from the files of the file import rules (ExcelImporter.ImportUsers)\n" +
            "  excel-assets [force]    assets from the files of the device file import rules (ExcelImporter.ImportAssets)\n" +
            "  jamf [force]            JAMF computers and mobile devices (JAMFImporter.SyncAll)\n" +
            "  oneroster               OneRoster staff and students (OneRosterConnector.ImportUsers)\n" +
            "  powerschool             PowerSchool district, staff and students (PowerSchoolConnector.ImportUsers)\n" +
            "  powerschool-count [q]   students per PowerSchool school, written to the log (GetStudentsCount)\n" +
            "  powerschool-test        the PowerSchool extension mappings, written to the log (TestPowerSchoolExtensions)";

        public static int Run(string command, string[] args)
        {
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            // A failed logon returns 1 before any importer runs.
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "TRUSTED_SESSION_PASSWORD"))
            {
                Console.Error.WriteLine("The session could not be opened as " + logon.User);
                return 1;
            }
            // True when any argument equals "force" exactly, in any position and with the same
            // case.
            bool force = args.Contains("force");
            switch (command)
            {
                case "excel-users":
                    // The Excel importers return tasks, and Wait blocks until they finish so the
                    // logs printed next cover the finished run. A failure surfaces as an
                    // AggregateException from Wait.
                    new ExcelImporter(session).ImportUsers(force).Wait();
                    return PrintLogs(session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Excel);
                case "excel-assets":
                    new ExcelImporter(session).ImportAssets(force).Wait();
                    return PrintLogs(session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Excel);
                case "jamf":
                    new JAMFImporter(session).SyncAll(force);
                    return PrintLogs(session, ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.JAMF);
                case "oneroster":
                    new OneRosterConnector().ImportUsers(session);
                    return PrintLogs(session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster);
                case "powerschool":
                    new PowerSchoolConnector().ImportUsers(session);
                    return PrintLogs(session, ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool);
                case "powerschool-count":
                    // The query is the first argument that is not "force", or an empty string when
                    // there is none. For example, the arguments {"force", "abc"} give "abc".
                    new PowerSchoolConnector().GetStudentsCount(session, args.FirstOrDefault(a => a != "force") ?? "");
                    return WaitUntilClosed(session);
                // This branch also catches misspelled commands, not only powerschool-test.
                default:
                    new PowerSchoolConnector().TestPowerSchoolExtensions(session);
                    return WaitUntilClosed(session);
            }
        }

        /// <summary>
        /// The count and the test report to the program's log and close the session when done.
        /// </summary>
        private static int WaitUntilClosed(MqCensusSessionCore session)
        {
            // Polls every 200 ms until GetUserID returns 0, which this loop takes as the session
            // being closed, or until two minutes have passed.
            Stopwatch watch = Stopwatch.StartNew();
            while (session.GetUserID() != 0 && watch.Elapsed < TimeSpan.FromMinutes(2))
                Thread.Sleep(200);
            Console.WriteLine("Done; the results are in the program's log.");
            // Returns 1 when the two-minute wait ran out with the session still open.
            return session.GetUserID() == 0 ? 0 : 1;
        }

        private static int PrintLogs(MqCensusSessionCore session, ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source)
        {
            // Prints every rule of this entity and source type, each under a header line with its
            // ID and name, whether or not the importer picked it. The method always returns 0.
            foreach (ImportRule rule in ImportRuleCollection.Load(entity, source, session))
                Console.WriteLine("== rule " + rule.ID + " " + rule.Name + "\n" + rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));
            return 0;
        }
    }
}
