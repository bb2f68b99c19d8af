using System;
using System.Linq;

namespace Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (command)
            {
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
                    Console.Error.WriteLine("usage: Examples.exe <command> [arguments]\n" + Imports.Usage + "\n" + Analytics.Usage);
                    return 2;
            }
        }
    }
}
