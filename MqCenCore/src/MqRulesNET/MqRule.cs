using System;
using System.Data;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// A business rule of a project and its actions: each action (a row of tblRuleActions in the
    /// definitions store: nProjectID, nRuleID, nOrder, nFieldID, tValue) sets a field of the
    /// record the rule runs on.
    /// </summary>
    public class MqRule
    {
        private readonly VNProject _project;

        public MqRule(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }

        /// <summary>
        /// Runs the rule's actions, in order, on the record; false when the record does not exist
        /// or could not be changed.
        /// </summary>
        public bool ExecuteActions(int dtsRecordID)
        {
            DtsRecord record = _project.Records.GetRecord(dtsRecordID);
            if (record == null)
            {
                MqEventLog.LogWarning("MqRule " + ID + ": no record " + dtsRecordID + " in " + _project.Name);
                return false;
            }
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll("tblRuleActions");
            st.AddEqualCondition("nProjectID", _project.ID);
            st.AddEqualCondition("nRuleID", ID);
            st.Sort("nOrder");
            FieldValueCollection values = new FieldValueCollection(_project);
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st).Tables[0].Rows)
                values.Add(VNDataRow.GetL(row, "nFieldID"), VNDataRow.Get(row, "tValue"));
            MqEventLog.LogInformation("MqRule " + ID + ": " + values.List.Count + " actions on record " + dtsRecordID + " of " + _project.Name);
            return values.List.Count == 0 || record.Update(values);
        }
    }
}
