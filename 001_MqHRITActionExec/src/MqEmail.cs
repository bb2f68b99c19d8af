using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An e-mail action. Its mail goes into the outgoing mail queue of the mail service, which is
    /// not part of this build yet, so the action is left Pending.
    /// </summary>
    public class MqEmail
    {
        public bool HandleSendEmail(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject project, VNAction action, MqDBTools404.CMqDataStore actionsDB, ExecutableActions.ExecuteMode mode)
        {
            MqEventLog.LogWarning("Action #" + action.ID + ": e-mail actions need the outgoing mail queue; left pending");
            return false;
        }
    }
}
