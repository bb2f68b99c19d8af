using System;
using System.IO;

using CyneZo;
using MqCenCore;
using MqCenInt;

namespace Examples
{
    /// <summary>
    /// Plays the host application that calls the library: opens a session as the service logon
    /// (ServiceLogonInfo.ini) and runs one job, named by the first argument.
    /// </summary>
    public class Program : MqCenX20.IMqCenApp
    {
        private const string USAGE =
            "usage: Examples.exe execute-actions\n" +
            "       Examples.exe queue-actions <employeeID> provisioning|deprovisioning\n" +
            "       Examples.exe queue-resource-actions <resourceID> <resourceStatus> provisioning|deprovisioning";

        public string ServerLocation
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static int Main(string[] args)
        {
            Program host = new Program();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore(host);
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
            {
                Console.Error.WriteLine("cannot open a session as " + logon.User);
                return 1;
            }
            MqHRITActionExec.MqHRITActionExec engine = new MqHRITActionExec.MqHRITActionExec();
            VNProject actions = session.Projects.Get(VNProject.ProjTemplate.Action);
            MqDBTools404.CMqDataStore actionsStore = actions.DataStore(VNDataStore.DataStoreType.Actions).MQDataStore;
            MqDBTools404.CMqDataStore resourcesStore = actions.DataStore(VNDataStore.DataStoreType.Resources).MQDataStore;
            string job = args.Length > 0 ? args[0] : "";
            if (job == "execute-actions" && args.Length == 1)
                engine.ExecuteActions(session);
            else if (job == "queue-actions" && args.Length == 3)
                engine.AddActionsToBeExecuted(resourcesStore, actionsStore, int.Parse(args[1]), Event(args[2]), host);
            else if (job == "queue-resource-actions" && args.Length == 4)
                engine.AddActionsToBeExecutedByResource(resourcesStore, actionsStore, int.Parse(args[1]), int.Parse(args[2]), Event(args[3]), host);
            else
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }
            Console.WriteLine(job + " done; see the log (MQCEN_LOG, or MqCenCore.log in " + Path.GetTempPath() + ")");
            return 0;
        }

        private static actionEventType Event(string name)
        {
            return (actionEventType)Enum.Parse(typeof(actionEventType), name);
        }
    }
}
