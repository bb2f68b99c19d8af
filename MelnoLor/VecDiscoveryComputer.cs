using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MelnoLor
{
    /// <summary>
    /// A computer of the discovery database: its node name and its ID (FKNODES of its hardware rows).
    /// </summary>
    class VecDiscoveryComputer
    {
        readonly VNDataStore _ds;

        public VecDiscoveryComputer(string computerName, VNDataStore ds)
        {
            ComputerName = computerName;
            _ds = ds;
        }

        public int ID { get; set; }
        public string ComputerName { get; }

        /// <summary>
        /// Deletes the computer from the discovery database: its hardware rows (by ID), and its
        /// node, node properties and AD OU memberships (by name).
        /// </summary>
        public void RemoveBecauseDuplicateSerialNumber(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("VecDiscoveryComputer, removing " + ComputerName + " (" + ID + "), a duplicate serial number");
            SQLStatementBuilder sb = new SQLStatementBuilder();
            sb.Start_Delete("HWMAIN");
            sb.AddEqualCondition("FKNODES", ID);
            _ds.ExecuteNonQuery(sb);
            foreach (string table in new[] { "NODEPROP", "ADOUMEMBERS", "NODES" })
            {
                sb = new SQLStatementBuilder();
                sb.Start_Delete(table);
                sb.AddEqualCondition("NODENAME", ComputerName);
                _ds.ExecuteNonQuery(sb);
            }
        }
    }
}
