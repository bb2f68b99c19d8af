using System;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An e-mail action: its mail goes into the outgoing mail queue of the help-desk project, which
    /// the mail service sends. The action's Command holds the recipients, its Name the subject and
    /// its Description the text (%Field% macros filled from the employee). Once queued the action
    /// terminates; a mail that cannot be queued leaves it Pending.
    /// </summary>
    public class MqEmail
    {
        public bool HandleSendEmail(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject project, VNAction action, MqDBTools404.CMqDataStore actionsDB, ExecutableActions.ExecuteMode mode)
        {
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore(cenApp);
                MqMacroHelper macros = new MqMacroHelper();
                MqBaseMail mail = new MqBaseMail
                {
                    Recipients = macros.Resolve(action.Command, session, action.EmployeeID),
                    From = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFromAddress),
                    Subject = action.Name,
                    BodyText = macros.Resolve(action.Description, session, action.EmployeeID)
                };
                int mailID = new OutgoingMailQueue(session.Projects.Get(MqHDTicket.HELPDESK_PROJECT_ID)).Add(mail);
                if (mailID <= 0)
                    return false;
                return action.SetExecStatus(new CyneZo.VNDataStore(actionsDB), VNAction.ExecutionStatus.Terminated,
                                            "Mail " + mailID + " queued to " + mail.Recipients);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
