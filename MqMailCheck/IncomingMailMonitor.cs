using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Chilkat;
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;

namespace MqMailCheck
{
    /// <summary>
    /// Runs one pass over every project's mail integrations each time Start is called.
    /// </summary>
    public class IncomingMailMonitor
    {
        #region Instance Variables ---------------------------------------------
        private TimeSpan serviceFrequency;
        #endregion //------------------------------------------------------------

        #region IncomingMailMonitor() ------------------------------------------
        /// <summary>
        /// Purpose: Constructor for mail monitor. Default service frequency to
        /// check mailbox is 2 minutes
        /// </summary>
        public IncomingMailMonitor()
        {
            // Not read anywhere in this class.
            serviceFrequency = new TimeSpan(0, 2, 0);
        }
        #endregion
     
        #region ~IncomingMailMonitor() -----------------------------------------
        ~IncomingMailMonitor()
        {
            
        }
        #endregion

        #region public IMqServiceThread ParentThread ---------------------------
        /// <summary>
        /// The parent thread that started the monitor, 
        /// or null if started from external
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }
        #endregion

        #region public void Start() ---------------------------------------------
        public void Start()
        {
            try
            {
                int count = 1;
                Process myProcess = Process.GetCurrentProcess();
                long memorySize64 = myProcess.PrivateMemorySize64;
                MqEventLog.LogInformation($"Memory-{count}:{memorySize64},{myProcess.Id}");
                //Process all projects
                ProcessMailForAllProjects();
                memorySize64 = myProcess.PrivateMemorySize64;
                MqEventLog.LogInformation($"Memory-{count} after all projects :{memorySize64},{myProcess.Id}");
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        } // end Start() -------------------------------------------------------
        #endregion

        #region private void ProcessMailForAllProjects() ------------------------
        /// <summary>
        /// Purpose: Processes email for all projects
        /// </summary>
        /// <returns>void</returns>
        private void ProcessMailForAllProjects()
        {
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ");

                MqCensusSessionCore session = new MqCensusSessionCore();

                //  Open a session
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                {
                    MailIntegrationParameters integrParams = GetGlobalMailIntegParams(session);

                    // Each email-enabled project gets its own Task, which is waited for before the
                    // next project, so the session close below runs only after every task is done.
                    foreach (VNProject project in session.Projects)
                    {
                        // Stops starting new projects once the parent service thread stops; a task
                        // already started runs to its end.
                        if  (ParentThread  != null && !ParentThread.Running) { break; }

                        session.OpenProject(project.ID, true);

                        Task mailTask;
                        if (project.SupportsFeature(VNProject.ProjectFeature.Email))
                        {
                            mailTask = new Task(() =>
                            { 
                                 this.ProcessIntegrationsForProject(project, session, integrParams);
                            });
                            mailTask.Start();
                            mailTask.Wait();
                            // The temp attachment directory is deleted once that project's mail
                            // processing is done.
                            DeleteTempAttachDir(project);
                        } // end if the project has an email integration

                    } // end foreach project
                }

                session.CloseSession();
                // Disposing here releases the session's resources before the forced collection.
                if (session is IDisposable) { ((IDisposable)session).Dispose(); session = null; }  // This prevents a leak
                // The first collection queues finalizers, the wait runs them, and the second
                // collection frees what they released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        } // end ProcessMailForAllProjects() -----------------------------------
        #endregion
        #region public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        // Runs on asynchronous Task
        public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                // Fetch the email integrations
                MqMailIntegrationCollection mailIntegrationCollection = null;

                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " +
                    project.Name);

                //  Fetch email integrations
                MqMailIntegrationManager emailMgmt = new MqMailIntegrationManager(session, project);
                mailIntegrationCollection = (MqMailIntegrationCollection) emailMgmt.GetMailIntegrations();
                MqMailIntegration mailIntegration;
                //  Iterate the integrations of this project (one for each project mailbox)
                Array keys = mailIntegrationCollection.Keys;
                MqEventLog.LogInformation("now at:integration starting:" + keys);
                for (int i = 0; i < keys.Length; i++)
                {
                    if (ParentThread != null && !ParentThread.Running) { break; }

                    // This inner catch logs errors per integration, so one failing mailbox does
                    // not stop the rest.
                    try
                    {
                        mailIntegration = (MqMailIntegration)mailIntegrationCollection.GetItem(Convert.ToInt32(keys.GetValue(i)));

                        if (mailIntegration.Enabled)
                        {
                            // When OnlyProcessMailbox is set, only the integration with that exact
                            // address is processed.
                            if (String.IsNullOrEmpty(integrParams.OnlyProcessMailbox) ||
                                integrParams.OnlyProcessMailbox == mailIntegration.EMailAddress)
                            {
                                MailboxProcessor mailboxProcess = new MailboxProcessor(mailIntegration, project, integrParams);
                                MqEventLog.LogInformation("now at:mailbox starting");
                                mailboxProcess.ProcessIncoming();
                            }
                        } 
                        else 
                        {
                            MqEventLog.LogInformation("Integration for email " + mailIntegration.EMailAddress +
                                                     " is not enabled");
                        } // else skip disabled integration

                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    } // this level of exception would allow us to catch problem with an imap account then move on to the next integration
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            } // end outer try
        } // end ProcessIntegrationsForProject() ------------------------------
        #endregion
        #region private void DeleteTempAttachDir(VNProject project) -------------
        /// <summary>
        /// Purpose: Deletes Temp attachment directory for this project
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                string tempAttachDir = project.DataFilesTempLocation;
                if (Directory.Exists(tempAttachDir))
                {
                    Directory.Delete(tempAttachDir, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        } // end DeleteTemAttachDir() ------------------------------------------
        #endregion
        
        #region private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session) --------
        /// <summary>
        /// Purpose: Set default mail integration parameters
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session)
        {
            MailIntegrationParameters integrParams = new MailIntegrationParameters();
            int bundleSizeInt = 0;
            if (bundleSizeInt > 0)
            {
                integrParams.BundleSize = bundleSizeInt;
            }

            // The ProcessEmailAttachment setting equal to 1 turns on UseTidyDLL; any other value,
            // or none, turns it off.
            if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ProcessEmailAttachment)) == 1)
            {
                integrParams.UseTidyDLL = true;
            }
            else
            {
                integrParams.UseTidyDLL = false;
            }

            return integrParams;
        } // end GetGlobalMailIntegParams() ------------------------------------
        #endregion

        #region public void QueryEmails(VNProject project) ----------------------
        /// <summary>
        /// Get list of UIDs from Email server for testing-only
        /// </summary>
        /// <param name="project">Project</param>
        public void QueryEmails(VNProject project, 
            MailIntegrationParameters integrParams,
            String fromUID,
            String toUID)
        {
            try
            {
                // Fetch the email integration
                MqMailIntegration mailIntegration = null;
                MqMailIntegrationManager emailMgmt =
                    new MqMailIntegrationManager(project.Session, project);
                mailIntegration = emailMgmt.GetMailIntegration(integrParams.OnlyProcessMailbox);

                // If mailbox for this project has been defined,
                //  then process its email
                if (mailIntegration != null)
                {
                        MailboxProcessor mailboxProcess = new MailboxProcessor(mailIntegration, project, integrParams);
                        mailboxProcess.QueryEmails(fromUID, toUID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            } // end catch
        } // end QueryEmails() --------------------------------------------------
        #endregion
    }
}
