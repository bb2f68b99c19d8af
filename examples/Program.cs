using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// The README's example: plays the hosts that call library code and are not in this tree (the
    /// host application of the action engine, the scheduler of the import rules); the first
    /// argument names the job.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (command)
            {
                case "execute-actions":
                case "queue-actions":
                case "queue-resource-actions":
                    return Actions.Run(command, rest);
                case "excel-users":
                case "excel-assets":
                case "jamf":
                case "oneroster":
                case "powerschool":
                case "powerschool-count":
                case "powerschool-test":
                    return Imports.Run(command, rest);
                case "asset-analytics":
                    return Analytics.Run(rest);
                default:
                    Console.Error.WriteLine("usage: Examples.exe <command> [arguments]\n" + Actions.Usage + Imports.Usage + "\n" + Analytics.Usage);
                    return 2;
            }
        }
    }
}
