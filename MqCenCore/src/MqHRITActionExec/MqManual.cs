using System;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// A manual action: once started it runs until an operator sets its Action_Result to Done.
    /// </summary>
    public class MqManual
    {
        public bool HandleStartManualAction(MqCenX20.IMqCenApp cenApp, VNAction action, MqDBTools404.CMqDataStore actionsDB, MqCenX20.CMqProject project, ExecutableActions.ExecuteMode mode)
        {
            return Wait(action, new CyneZo.VNDataStore(actionsDB), "Waiting for the operator");
        }

        public void HandleActionUpdated(VNAction action, CyneZo.VNDataStore actionsDB, VNProject project)
        {
            FinishOn(action, actionsDB, VNAction.ActionResultEnum.Done);
        }

        /// <summary>
        /// Sets the action Running with the note.
        /// </summary>
        internal static bool Wait(VNAction action, CyneZo.VNDataStore actionsDS, string note)
        {
            try
            {
                return action.SetExecStatus(actionsDS, VNAction.ExecutionStatus.Running, note);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Terminates the action when the operator's answer is the given one.
        /// </summary>
        internal static void FinishOn(VNAction action, CyneZo.VNDataStore actionsDS, VNAction.ActionResultEnum answer)
        {
            if (action.ActionResult == answer)
                action.SetExecStatus(actionsDS, VNAction.ExecutionStatus.Terminated, answer.ToString());
        }
    }
}
