using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An Active Directory action. No directory server is configured for this build, so the
    /// action is left Pending.
    /// </summary>
    public class MqActiveDirectory
    {
        public bool HandleADTask(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject project, VNAction action, MqDBTools404.CMqDataStore actionsDB, ExecutableActions.ExecuteMode mode)
        {
            MqEventLog.LogWarning("Action #" + action.ID + ": directory actions need a directory server; left pending");
            return false;
        }
    }
}
