using System.Data;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    /// <summary>
    /// A connector to an outside SQL source: its configuration, its source database and the
    /// query rules to export.
    /// </summary>
    interface ISQLQueryFilesExternalDataConnector
    {
        DataTable QueryRules { get; }
        VNDataStore Source { get; }
        ExtConnectorConfiguration Configuration { get; }

        /// <summary>
        /// Checks and prepares the source before the rules run; false when nothing is to be queried.
        /// </summary>
        bool OnBeforeQueryData(ExtSystemFileTx fileTx);

        /// <summary>
        /// Columns appended to every rule's select list, each starting with a comma.
        /// </summary>
        string GetSelectAppend();
    }
}
