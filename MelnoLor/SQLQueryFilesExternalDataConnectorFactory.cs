/*
 * Creates the connector for this run from the configuration and query rules stored in the running
 * assembly's folder. It returns null when the configuration does not load, the rules are missing
 * or anything throws, and ESA treats null as missing configuration.
 */
using System;
using System.IO;
using System.Reflection;
using MqUtilsNET;
using System.Data;

namespace MelnoLor
{
    class SQLQueryFilesExternalDataConnectorFactory
    {
        public static ISQLQueryFilesExternalDataConnector GetDataConnector()
        {
            ISQLQueryFilesExternalDataConnector connector = null;

            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                MqEventLog.LogInformation("Starting a connector of an external source in the path: " + path);

                MqCenCore.ExtConnectorConfiguration config = new MqCenCore.ExtConnectorConfiguration(path);
                if (config != null && config.Loaded)
                {
                    DataTable queryRules = ExtSystemQueryRule.LoadQueryRules(path);                    
                    if (queryRules != null)
                    {
                        connector = CreateConnector(queryRules, config);
                    }

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return connector;
        }

        private static ISQLQueryFilesExternalDataConnector CreateConnector(DataTable dtQueryRules, MqCenCore.ExtConnectorConfiguration config)
        {
            ISQLQueryFilesExternalDataConnector connector = null;
            // The checks are not exclusive. When rules match both SCCM and VecDiscovery, the
            // second assignment wins, and the SCCM connector, which has already run its row count
            // against the source, is dropped.
            if (SCCMConnector.IsConnectorOfType(dtQueryRules))
            {
                connector = new SCCMConnector(config, dtQueryRules);
            }
            if (VecDiscoveryConnector.IsConnectorOfType(dtQueryRules))
            {
                connector = new VecDiscoveryConnector(config, dtQueryRules);
            }

            // Rules that match neither type fall back to the generic connector.
            if (connector == null)
            {
                 connector = new GenericSQLQueryFilesExternalDataConnector(config, dtQueryRules);
            }
            return connector;
        }
    }
}
