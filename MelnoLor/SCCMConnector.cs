/*
 * Connector for sources whose rules read from v_R_System. On creation it counts the rows the
 * installed-software view yields. If there are fewer than 20, it replaces the loaded rules with
 * the Programs and Features rules file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Data;
using MqUtilsNET;
using CyneZo;
using MqCenCore;

namespace MelnoLor
{
    class SCCMConnector : GenericSQLQueryFilesExternalDataConnector
    {
        const string FILE_EXPORT_RULES_ARP = "VNExportRulesARP.xml";
        const string VW_ARP = "v_Add_Remove_Programs";
        const string VW_INSTAL_SW = "v_GS_INSTALLED_SOFTWARE";
        const string VW_R_SYSTEM = "v_R_System";
        const string FLD_PRODUCT_NAME = "ProductName0";

        public const string BASE_FILE_NAME_SW_INSTALLATIONS = "SCCMInstallations";

        public SCCMConnector(MqCenCore.ExtConnectorConfiguration config, DataTable dtQueryRules) : base(config, dtQueryRules)
        {
            // Runs after the base constructor, so Source is already set from the configuration.
            SwitchRulesIfNeeded(config.ConnectorPath, Source);
        }

        public static bool IsConnectorOfType(DataTable dtExportRules)
        {
            bool isSCCM = false;
            foreach (DataRow dr in dtExportRules.Rows)
            {
                // Case-sensitive substring match on tSQLFrom; one matching row is enough.
                if (VNDataRow.Get(dr, "tSQLFrom").Contains(VW_R_SYSTEM))
                {
                    isSCCM = true;
                    break;
                }
            }
            return isSCCM;
        }

        void SwitchRulesIfNeeded(string rulesPath, VNDataStore ds)
        {
            SQLStatementBuilder sb = new SQLStatementBuilder();
            sb.Select(FLD_PRODUCT_NAME, VW_INSTAL_SW, 20);
            int productNameCount = ds.GetRowCount(sb.GetSQL());

            // For example, 12 rows trigger the switch while 20 keep the original rules; only the
            // first table of the XML file becomes the new rule set.
            if (productNameCount < 20)
            {
                //switch to Programs And Features export definitions.
                string filePath = Path.Combine(rulesPath, FILE_EXPORT_RULES_ARP);
                MqEventLog.LogInformation("SCCMConnector.SwitchRulesIfNeeded, Switching query rules to:" + filePath + "\nRecords in " + VW_INSTAL_SW +": " + productNameCount);
                DataSet arpRules = new DataSet();
                arpRules.ReadXml(filePath);
                QueryRules = arpRules.Tables[0];
            }
        }
    }
}
