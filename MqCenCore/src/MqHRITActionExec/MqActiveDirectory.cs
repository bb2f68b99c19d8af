using System;
using System.DirectoryServices;

using MqCenCore;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// An Active Directory action: its Command names the task, then the account's logon name
    /// (sAMAccountName) and, for a group task, the group's name (%Field% macros filled from the
    /// employee): "Disable emp", "Enable emp", "AddToGroup emp Staff", "RemoveFromGroup emp Staff".
    /// The directory is the ADServer setting (an LDAP path: server and base entry), bound as
    /// ADUsername with ADPassword. Once done the action terminates; a task that fails leaves it
    /// Pending.
    /// </summary>
    public class MqActiveDirectory
    {
        public enum ADTask
        {
            Disable,
            Enable,
            AddToGroup,
            RemoveFromGroup
        }

        /// <summary>
        /// The flag of userAccountControl that disables an account.
        /// </summary>
        public const int ACCOUNTDISABLE = 2;

        public bool HandleADTask(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject project, VNAction action, MqDBTools404.CMqDataStore actionsDB, ExecutableActions.ExecuteMode mode)
        {
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore(cenApp);
                string command = new MqMacroHelper().Resolve(action.Command, session, action.EmployeeID);
                string[] args = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                ADTask task = (ADTask)Enum.Parse(typeof(ADTask), args[0], true);
                using (DirectoryEntry root = new DirectoryEntry(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADServer),
                                                                session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADUsername),
                                                                session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADPassword)))
                {
                    DirectoryEntry account = Find(root, "(&(objectClass=user)(sAMAccountName=" + args[1] + "))");
                    if (task == ADTask.Disable || task == ADTask.Enable)
                    {
                        int flags = Convert.ToInt32(account.Properties["userAccountControl"].Value);
                        flags = task == ADTask.Disable ? flags | ACCOUNTDISABLE : flags & ~ACCOUNTDISABLE;
                        account.Properties["userAccountControl"].Value = flags.ToString();
                        account.CommitChanges();
                    }
                    else
                    {
                        DirectoryEntry group = Find(root, "(&(objectClass=group)(cn=" + args[2] + "))");
                        // The path is LDAP://server/<distinguished name>.
                        string dn = account.Path.Substring(account.Path.IndexOf('/', "LDAP://".Length) + 1);
                        if (task == ADTask.AddToGroup)
                            group.Properties["member"].Add(dn);
                        else
                            group.Properties["member"].Remove(dn);
                        group.CommitChanges();
                    }
                }
                return action.SetExecStatus(new CyneZo.VNDataStore(actionsDB), VNAction.ExecutionStatus.Terminated, command.Trim());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The one entry under the root that matches the filter.
        /// </summary>
        private static DirectoryEntry Find(DirectoryEntry root, string filter)
        {
            SearchResult found = new DirectorySearcher(root, filter).FindOne();
            if (found == null)
                throw new MqException("No directory entry " + filter);
            return found.GetDirectoryEntry();
        }
    }
}
