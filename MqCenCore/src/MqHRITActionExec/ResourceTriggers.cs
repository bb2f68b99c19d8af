using System;
using System.Data;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// Resources whose Expiration_Date has passed: each has its actions for the Expired status
    /// queued once and is set Deprovisioned, a status that the provisioning passes leave alone
    /// (they would set an Expired resource back to Provisioned).
    /// </summary>
    public class ExpiredAssets
    {
        public void TriggerActions(MqCensusSessionCore session)
        {
            ResourceTriggers.Each(session, "Expiration_Date", row =>
                VNDataRow.GetL(row, "Status") != (int)VNAsset.AssetProvisionStatus.Deprovisioned &&
                VNDataRow.GetD(row, "Expiration_Date") < DateTime.Now,
                VNAsset.AssetProvisionStatus.Expired, VNAsset.AssetProvisionStatus.Deprovisioned);
        }
    }

    /// <summary>
    /// Requested resources: each has its actions for the Provisioned status queued and becomes
    /// Provisioning; it is set Provisioned when they are done.
    /// </summary>
    public class VNAssetMgr
    {
        public void HandlePendingRequests(MqCensusSessionCore session)
        {
            ResourceTriggers.Each(session, "Status", row =>
                VNDataRow.GetL(row, "Status") == (int)VNAsset.AssetProvisionStatus.Requested,
                VNAsset.AssetProvisionStatus.Provisioned, VNAsset.AssetProvisionStatus.Provisioning);
        }
    }

    internal static class ResourceTriggers
    {
        /// <summary>
        /// For each resource with a value in the column that meets the test: queues its actions
        /// for actionsStatus and sets its status to newStatus. Errors are logged.
        /// </summary>
        internal static void Each(MqCensusSessionCore session, string column, Func<DataRow, bool> test,
                                  VNAsset.AssetProvisionStatus actionsStatus, VNAsset.AssetProvisionStatus newStatus)
        {
            try
            {
                VNProject resources = session.Projects.Get(VNProject.ProjTemplate.Resources);
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.SelectAll("tblDts");
                st.AddCondition_IsNotNull(column);
                DataSet ds = resources.DataStore().ExecuteQuery(st);
                if (ds == null)
                    return;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    if (!test(row))
                        continue;
                    Asset asset = new Asset(resources, VNDataRow.GetL(row, "nID"));
                    new ExecutableActions(session).AddToBeExecuted(asset.ID, (int)actionsStatus, VNAction.EventTypeEnum.Status);
                    asset.SetProvisioningStatus((int)newStatus);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
