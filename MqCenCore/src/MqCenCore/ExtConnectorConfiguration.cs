using System;
using System.IO;
using System.Xml.Linq;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The settings of an outside-source connector: the source database, the program's server URL
    /// and the Organization and Location IDs that the exported rows carry.
    /// </summary>
    public class ExtConnectorSettings
    {
        public DataSourceSettings Source { get; } = new DataSourceSettings();
        public string VIZORURL { get; set; } = "";
        public string OrganizationID { get; set; } = "";
        public string LocationID { get; set; } = "";
    }

    /// <summary>
    /// The configuration of one connector folder: the XML file CONFIGURATION_FILE in the folder
    /// (root ExtConnector; elements Source (Location, Name, Username, Password, Provider, DSType,
    /// WindowsAuthentication), VIZORURL, OrganizationID, LocationID, OutputPath). The folder also
    /// holds the query rules file QUERY_RULES_FILE (a DataSet XML file, one element per rule).
    /// </summary>
    public class ExtConnectorConfiguration
    {
        public const string CONFIGURATION_FILE = "VNExtConnector.xml";
        public const string QUERY_RULES_FILE = "VNExportRules.xml";

        /// <summary>
        /// Reads the folder's configuration file; Loaded tells whether it was there and read.
        /// The output path defaults to the folder's Output subfolder.
        /// </summary>
        public ExtConnectorConfiguration(string folder)
        {
            ConnectorPath = folder;
            OutputPath = Path.Combine(folder, "Output");
            try
            {
                string file = Path.Combine(folder, CONFIGURATION_FILE);
                if (File.Exists(file))
                {
                    XElement root = XElement.Load(file);
                    XElement src = root.Element("Source") ?? new XElement("Source");
                    Settings.Source.Location = (string)src.Element("Location") ?? "";
                    Settings.Source.Name = (string)src.Element("Name") ?? "";
                    Settings.Source.Username = (string)src.Element("Username") ?? "";
                    Settings.Source.Password = (string)src.Element("Password") ?? "";
                    Settings.Source.Provider = (VNDataStore.Providers)Enum.Parse(typeof(VNDataStore.Providers), (string)src.Element("Provider") ?? "SQLServerNative");
                    Settings.Source.DSType = (VNDataStore.DataSoureTypes)Enum.Parse(typeof(VNDataStore.DataSoureTypes), (string)src.Element("DSType") ?? "Database");
                    Settings.Source.WindowsAuthentication = (bool?)src.Element("WindowsAuthentication") ?? false;
                    Settings.VIZORURL = (string)root.Element("VIZORURL") ?? "";
                    Settings.OrganizationID = (string)root.Element("OrganizationID") ?? "";
                    Settings.LocationID = (string)root.Element("LocationID") ?? "";
                    if (!String.IsNullOrEmpty((string)root.Element("OutputPath")))
                        OutputPath = (string)root.Element("OutputPath");
                    Loaded = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public bool Loaded { get; private set; }
        public ExtConnectorSettings Settings { get; } = new ExtConnectorSettings();

        /// <summary>
        /// The connector folder, which holds the configuration and the rules files.
        /// </summary>
        public string ConnectorPath { get; }

        /// <summary>
        /// Where the export files (and the LAST data of the previous exports) are written.
        /// </summary>
        public string OutputPath { get; set; }

        public VNDataStore GetSourceDS()
        {
            return new VNDataStore(Settings.Source);
        }

        /// <summary>
        /// Writes the configuration file of the folder, replacing it.
        /// </summary>
        public void SaveToFile()
        {
            DataSourceSettings s = Settings.Source;
            new XElement("ExtConnector",
                new XElement("Source",
                    new XElement("Location", s.Location), new XElement("Name", s.Name),
                    new XElement("Username", s.Username), new XElement("Password", s.Password),
                    new XElement("Provider", s.Provider), new XElement("DSType", s.DSType),
                    new XElement("WindowsAuthentication", s.WindowsAuthentication)),
                new XElement("VIZORURL", Settings.VIZORURL),
                new XElement("OrganizationID", Settings.OrganizationID),
                new XElement("LocationID", Settings.LocationID),
                new XElement("OutputPath", OutputPath)).Save(Path.Combine(ConnectorPath, CONFIGURATION_FILE));
            Loaded = true;
        }
    }
}
