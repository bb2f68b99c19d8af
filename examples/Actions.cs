/*
 * Turns a command word and its arguments into one call on the action engine. It first opens a
 * trusted session and looks up the Actions and Resources data stores of the Action project, which
 * the two queueing calls write to. Run returns 0 when the job finishes, 1 when the session cannot
 * be opened, and 2 when the command or its argument count matches nothing.
 */
using System;
using System.IO;

using CyneZo;
using MqCenCore;
using MqCenInt;

namespace Examples
{
    /// <summary>
    /// Plays the host application that calls 001's action engine: opens a session as the service
    /// logon (ServiceLogonInfo.ini) and runs one job.
    /// </summary>
    public class Actions : MqCenX20.IMqCenApp
    {
        /// <summary>
        /// Printed by Run after the usage line whenever the command is unknown or has the wrong
        /// number of arguments.
        /// </summary>
        public const string Usage =
            "  execute-actions         the action engine's periodic cycle (ExecuteActions)\n" +
            "  queue-actions <employeeID> provisioning|deprovisioning\n" +
            "                          queue an employee's actions for an event (AddActionsToBeExecuted)\n" +
            "  queue-resource-actions <resourceID> <resourceStatus> provisioning|deprovisioning\n" +
            "                          queue a resource's actions (AddActionsToBeExecutedByResource)\n";

        public string ServerLocation
        {
            // The directory the program runs from, given to the session through this host object.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static int Run(string job, string[] args)
        {
            Actions host = new Actions();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore(host);
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
            {
                Console.Error.WriteLine("cannot open a session as " + logon.User);
                return 1;
            }
            MqHRITActionExec.MqHRITActionExec engine = new MqHRITActionExec.MqHRITActionExec();
            VNProject actions = session.Projects.Get(VNProject.ProjTemplate.Action);
            // Both stores are looked up before the command is checked, so execute-actions resolves
            // them too, although it only passes the session.
            MqDBTools404.CMqDataStore actionsStore = actions.DataStore(VNDataStore.DataStoreType.Actions).MQDataStore;
            MqDBTools404.CMqDataStore resourcesStore = actions.DataStore(VNDataStore.DataStoreType.Resources).MQDataStore;
            // Each command needs an exact argument count. For "queue-actions 12 provisioning",
            // args has length 2 and the employee ID becomes 12; a non-numeric ID makes int.Parse
            // throw.
            if (job == "execute-actions" && args.Length == 0)
                engine.ExecuteActions(session);
            else if (job == "queue-actions" && args.Length == 2)
                engine.AddActionsToBeExecuted(resourcesStore, actionsStore, int.Parse(args[0]), Event(args[1]), host);
            else if (job == "queue-resource-actions" && args.Length == 3)
                engine.AddActionsToBeExecutedByResource(resourcesStore, actionsStore, int.Parse(args[0]), int.Parse(args[1]), Event(args[2]), host);
            else
            {
                Console.Error.WriteLine("usage: Examples.exe <command> [arguments]\n" + Usage);
                return 2;
            }
            Console.WriteLine(job + " done; see the log (MQCEN_LOG, or MqCenCore.log in " + Path.GetTempPath() + ")");
            return 0;
        }

        /// <summary>
        /// The text must name an actionEventType member, or Enum.Parse throws.
        /// </summary>
        private static actionEventType Event(string name)
        {
            return (actionEventType)Enum.Parse(typeof(actionEventType), name);
        }
    }
}
