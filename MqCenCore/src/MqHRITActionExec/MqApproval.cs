using System.Collections.Generic;

using MqCenCore;
using MqCenInt;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An approval action: once started it runs until an approver sets its Action_Result to
    /// Approved; a rejected approval stays Running, so the actions after it do not start.
    /// </summary>
    public class MqApproval
    {
        public bool HandleStartApprovalAction(MqCenX20.IMqCenApp cenApp, VNAction action, MqDBTools404.CMqDataStore actionsDB, MqCenX20.CMqProject project, ExecutableActions.ExecuteMode mode)
        {
            return MqManual.Wait(action, new CyneZo.VNDataStore(actionsDB), "Waiting for approval");
        }

        public void HandleApprovalUpdated(VNAction action, CyneZo.VNDataStore actionsDB, ref VNProject project, MqCensusSessionCore session)
        {
            MqManual.FinishOn(action, actionsDB, VNAction.ActionResultEnum.Approved);
        }

        /// <summary>
        /// True when every approval action of the employee's provisioning has terminated (an
        /// approval not queued yet is not complete); false too when they cannot be read.
        /// </summary>
        public bool AllHiringApprovalActionsAreComplete(int employeeId, CyneZo.VNDataStore actionsDS)
        {
            string sql = "SELECT COUNT(*) FROM [tblDts] LEFT JOIN [" + VNAction.EXEC_TABLE + "] [e] ON [e].[nActionID] = [tblDts].[nID] " +
                         "WHERE [Employee_ID] = @emp AND [Action_Type] = @type AND [Event_Type] = @event " +
                         "AND ([e].[nStatus] IS NULL OR [e].[nStatus] <> @done)";
            try
            {
                object open = actionsDS.MQDataStore.ExecuteScalar(sql, new Dictionary<string, object>
                {
                    { "@emp", employeeId },
                    { "@type", (int)VNAction.ActionTypeEnum.Approval },
                    { "@event", (int)actionEventType.provisioning },
                    { "@done", (int)VNAction.ExecutionStatus.Terminated }
                });
                return MqCenUtils.IfNullL(open) == 0;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
