using System.IO;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Prepares the folders of the data-export agent (005): one copy of the agent runs per
    /// connector folder and reads its configuration and rules from there.
    /// </summary>
    public class ExtConnectorSetup
    {
        /// <summary>
        /// Creates the connector folder if it is missing. Errors are thrown to the caller.
        /// </summary>
        public void Setup(string connectorFolder)
        {
            Directory.CreateDirectory(connectorFolder);
            MqEventLog.LogInformation("ExtConnectorSetup, connector folder ready: " + connectorFolder);
        }
    }
}
