using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using MqCenCore;
using MqCenInt;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// The queue of actions to run: a row of tblActionExec per queued action, in the actions
    /// store. An action is queued once; queuing it again leaves its execution as it is.
    /// </summary>
    public class ExecutableActions
    {
        /// <summary>
        /// The ExecuteMode setting.
        /// </summary>
        public enum ExecuteMode
        {
            Unknown = 0,
            Bulk = 1
        }

        private readonly MqCensusSessionCore _session;
        private readonly VNDataStore _actionsDS;

        public ExecutableActions(MqCensusSessionCore session)
        {
            _session = session;
            _actionsDS = session.Projects.Get(VNProject.ProjTemplate.Action).DataStore(VNDataStore.DataStoreType.Actions);
        }

        /// <summary>
        /// Queues the actions as Pending; the number newly queued.
        /// </summary>
        public int AddToBeExecuted(int[] actionIDs)
        {
            int added = 0;
            foreach (int id in actionIDs)
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Select("nActionID", VNAction.EXEC_TABLE);
                st.AddEqualCondition("nActionID", id);
                if (HasRows(st))
                    continue;
                st = new SQLStatementBuilder();
                st.Start_Insert(VNAction.EXEC_TABLE);
                st.AddInsertField("nActionID", id);
                st.AddInsertField("nStatus", (int)VNAction.ExecutionStatus.Pending);
                st.AddInsertField("dQueued", DateTime.Now);
                st.FinishInsert();
                if (_actionsDS.ExecuteNonQuery(st) == 1)
                    added++;
            }
            MqEventLog.LogInformation("ExecutableActions, queued " + added + " of " + string.Join(",", actionIDs));
            return added;
        }

        public int AddToBeExecuted(int resourceID, int resourceStatus, actionEventType type)
        {
            return AddToBeExecuted(resourceID, resourceStatus, (int)type);
        }

        public int AddToBeExecuted(int resourceID, int resourceStatus, VNAction.EventTypeEnum type)
        {
            return AddToBeExecuted(resourceID, resourceStatus, (int)type);
        }

        /// <summary>
        /// Queues the resource's actions for the status whose event type is the given one. A
        /// resource to be de-provisioned is marked DeprovisionFailed until its actions are done.
        /// </summary>
        private int AddToBeExecuted(int resourceID, int resourceStatus, int eventType)
        {
            Asset asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Resources), resourceID);
            int[] defined = asset.GetDefinedActionIDs(resourceStatus) ?? new int[0];
            List<int> ids = new List<int>();
            foreach (int id in defined)
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Select("nID", "tblDts");
                st.AddEqualCondition(VNAction.DtsFields.ID, id);
                st.AddEqualCondition(VNAction.DtsFields.Event_Type, eventType);
                if (HasRows(st))
                    ids.Add(id);
            }
            if (resourceStatus == (int)VNAsset.AssetProvisionStatus.Deprovisioned &&
                asset.GetStatus() != (int)VNAsset.AssetProvisionStatus.Deprovisioned)
            {
                asset.SetProvisioningStatus((int)VNAsset.AssetProvisionStatus.DeprovisionFailed);
            }
            return AddToBeExecuted(ids.ToArray());
        }

        private bool HasRows(SQLStatementBuilder st)
        {
            System.Data.DataSet ds = _actionsDS.ExecuteQuery(st);
            return ds != null && ds.Tables[0].Rows.Count > 0;
        }
    }
}
