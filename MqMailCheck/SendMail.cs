/*
 * Sends queued outgoing mail for projects through a Chilkat MailMan that the constructor builds
 * once from the session's SMTP settings. SendAllProjects walks the project ids returned for the
 * "Notifications" service and calls SendMails for each. SendMails tidies and reads that project's
 * OutgoingMailQueue, then hands each queued mail to SendOneMail, which builds a Chilkat Email
 * through CreateMail and its Set* helpers and sends it. A sent mail is marked sent in
 * tblMailIntegrationQueue and deleted from the queue; a failed one gets a retry update. _mailman,
 * _keepSending and the current _vnproject are shared by all of these, and most methods log
 * exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;
using Chilkat;
using MqCenCore;
using MqRulesNET;
using CyneZo;
using Email = Chilkat.Email;

namespace MqMailCheck
{
    public class SendMail
    {
        #region Constants
        /// <summary>
        /// Copied into MailMan.ConnectTimeout, which Chilkat reads as seconds.
        /// </summary>
        private const int SECONDSTOTIMEOUT = 10;
        private const string SUCCESS = "Success";
        private const string LOCALHOST = "localhost";
        /// <summary>
        /// Compared as a plain substring: SetFrom replaces any sender containing it with the SMTP
        /// username, and SetRecipients tests addresses against it.
        /// </summary>
        private const string ADMINMAIL = "@yourcompany";
        #endregion

        #region fields
        private MailMan _mailman;
        /// <summary>
        /// Set by the first send failure and never cleared here, so ErrorCatching logs only the
        /// first failure for the life of this instance.
        /// </summary>
        private bool _registeredError;
        private MqCenCore.VNProject _vnproject;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Any address in this list makes IsValidRecipient reject the whole mail, which then only
        /// gets a retry update.
        /// </summary>
        private List<string> _wrongRecipients;
        /// <summary>
        /// After a successful send it is told the mail's MessageID, but only when that id is
        /// positive.
        /// </summary>
        private MqMailUpdate _mailUpdate;
        /// <summary>
        /// Fixed in CreateMailManager and read through KeepSending, which returns it only while
        /// _mailman is non-null.
        /// </summary>
        private bool _keepSending;
        #endregion

        #region properties
        public SMTPSettings Settings { get; private set; }
        #endregion

        #region constructors
        /// <summary>
        /// Settings must be assigned before CreateMailManager, which reads it. If anything throws,
        /// the error is logged and the object still exists, but with _mailman possibly null, so
        /// SendAllProjects and SendMails then do nothing.
        /// </summary>
        public SendMail(MqCensusSessionCore session)
        {
            try
            {
                _session = session;
                Settings = new SMTPSettings(session);
                MqEventLog.LogInformation("STMP settings : \n host:" + Settings.Host + " port:" + Settings.Port + " tls:" + Settings.EnableTLS + " user:" + Settings.Username);
                _mailUpdate = new MqMailUpdate();
                _mailman = CreateMailManager(Settings);
                _wrongRecipients = new List<string>();
                if (_mailman != null)
                {
                    // The OAuth2 access token is logged only as a mask, never in clear text.
                    MqEventLog.LogInformation("Email settings: \n host:" + _mailman.SmtpHost + " port:" + _mailman.SmtpPort + " tls:" + _mailman.StartTLS + " user:" + _mailman.SmtpUsername + " AccessToken:" + (string.IsNullOrEmpty(_mailman.OAuth2AccessToken) ? string.Empty : "***"));
                }   
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }

        }
        #endregion

        #region public methods
        /// <summary>
        /// _vnproject is set here because UpdateSentInformation and ErrorCatching read it while
        /// this project's mails are sent.
        /// </summary>
        public void SendMails(VNProject project)
        {
            MqEventLog.LogInformation("starting send mail for " + project.Name);
            _vnproject = project;
            try
            {
                // Retreive the emails from the queue and attempt to resend
                if (_mailman != null)
                {
                    MqEventLog.LogInformation("Starting Maintenance_MailQueue");
                    // Queue maintenance runs for the project before the queue is read.
                    ProjectSetup.Maintenance_MailQueue(project);
                    var queue = new OutgoingMailQueue(project);
                    var mails = queue.GetAll();
                    if (mails.Count > 0)
                    {
                        MqEventLog.LogInformation("Found mails to send,Number of mails:" + mails.Count + " Project " + project.Name, MqEventLog.EventLogLevel.Normal);
                        foreach (MqBaseMail mail in mails)
                        {
                            // Checked before each mail, so a false result leaves the remaining
                            // mails queued for a later run.
                            if (!KeepSending())
                            {
                                break;
                            }
                            SendOneMail(mail, queue);
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("Found mails to send,Number of mails:" + mails.Count + " Project " + project.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// On success, the UI update, the sent flag and the queue delete run in that order.
        /// UpdateSentInformation catches its own errors, so the delete still happens if the
        /// database update fails. A failed send or a rejected recipient only updates the retry
        /// data, so the mail stays queued.
        /// </summary>
        private void SendOneMail(MqBaseMail mail, OutgoingMailQueue queue)
        {
            try
            {
                MqEventLog.LogInformation("Mail id:" + mail.ID + "-" + mail.MessageID + " To:" + mail.Recipients + " subject:" + mail.Subject, MqEventLog.EventLogLevel.Normal);
                if (IsValidRecipient(mail))
                {
                    var newEmail = CreateMail(mail);
                    if (_mailman.SendEmail(newEmail))
                    {
                        MqEventLog.LogInformation("Mail id:" + mail.ID + " was sent, removing from mail queue,and updating the UI");
                        if (_mailUpdate != null && mail.MessageID > 0)
                        {
                            _mailUpdate.UpdateEMail(mail.MessageID);
                        }
                        UpdateSentInformation(mail);
                        queue.Delete(mail.ID);
                    }
                    else
                    {
                        queue.UpdateRetry(mail);
                        ErrorCatching(_mailman.LastErrorText);
                    }
                }
                else
                {
                    queue.UpdateRetry(mail);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns false when Recipients is exactly "0" or any ';'-separated part exactly matches
        /// an entry in _wrongRecipients. For example, "a@x;b@y" with "b@y" listed gives false.
        /// Parts are compared raw, so spaces around an address stop it from matching.
        /// </summary>
        private bool IsValidRecipient(MqBaseMail mail)
        {
            var retValue = false;
            try
            {
                if (mail.Recipients != "0")
                {
                    retValue = true;
                }
                foreach (var recip in mail.Recipients.Split(';'))
                {
                    if (_wrongRecipients.Contains(recip))
                    {
                        retValue = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
          return retValue;
        }
       
        /// <summary>
        /// Marks the row whose nId equals the mail's MessageID with bSent = 1 and the local
        /// processing time, in the project's Mail data store.
        /// </summary>
        private void UpdateSentInformation(MqBaseMail mail)
        {
            
            try
            {
                MqEventLog.LogInformation("Updating integrationqueue:" + mail.MessageID + " subject:" + mail.Subject);
                var builder = new SQLStatementBuilder();
                builder.Start_Update("tblMailIntegrationQueue");
                builder.AddEqualCondition("nId", mail.MessageID);
                builder.AddUpdateSet("bSent", 1);
                builder.AddUpdateSet("dTimeStampProcessed", DateTime.Now);
                _vnproject.DataStore(CyneZo.VNDataStore.DataStoreType.Mail).ExecuteNonQuery(builder);
            }
            
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only the first failure is written, with the project name, which keeps repeated failures
        /// in one run from flooding the log.
        /// </summary>
        private void ErrorCatching(string lastErrorText)
        {
            if (!_registeredError)
            {
                MqEventLog.LogError("Mailman error " + lastErrorText + " Project:" + _vnproject.Name, MqEventLog.EventLogLevel.Normal);
                _registeredError = true;
            }
        }

        /// <summary>
        /// Returns null when no host is set, or when a Google or Microsoft host has no OAuth2
        /// token. In both cases _keepSending is false, so the senders skip all work.
        /// </summary>
        private MailMan CreateMailManager(SMTPSettings settings)

        {
            var glob = new Chilkat.Global();
            // An UnlockStatus of 2 is taken to mean the global unlock is already in place, so
            // UnlockBundle is not called again.
            if (glob.UnlockStatus != 2)
            {
                // _keepSending takes its value from the unlock result here (or is true when the
                // process is already unlocked), and later branches can only set it to false, so a
                // failed unlock stops every loop that checks KeepSending.
                _keepSending = glob.UnlockBundle(MqChilkat.UNLOCK_CODE);
            }
            else
            {
                _keepSending = true;
            }

            MailMan mailman = new MailMan();
            try
            {
                // An empty host means SMTP is not configured. The manager is discarded below
                // rather than left half set up.
                if (!string.IsNullOrEmpty(settings.Host))
                {
                    mailman.ConnectTimeout = SECONDSTOTIMEOUT;
                    mailman.SmtpHost = settings.Host;
                    mailman.SmtpUsername = settings.Username;
                    mailman.SmtpPort = settings.Port;
                    mailman.StartTLS = settings.EnableTLS;
                    mailman.SmtpSsl = settings.EnableSsl;
                    // A token takes precedence over the password; with OAuth2 the SmtpPassword is
                    // never set.
                    if (!string.IsNullOrEmpty(settings.Oauth2))
                    {
                        mailman.OAuth2AccessToken = settings.Oauth2;
                        MqEventLog.LogInformation("Using Oauth2 for mail, for " + mailman.SmtpUsername);
                        MqEventLog.LogInformation("Settings oauth2:" + "***");
                    }
                    
                    // We can no longer use basic authencation for Google and Microsoft email
                    else if (SMTPSettings.IsGoogleEmail(settings.Host) || SMTPSettings.IsMicrosoftEmail(settings.Host))
                    {
                        // A null return makes SendMails and SendAllProjects skip all sending.
                        MqEventLog.LogInformation("InValid token for Gmail or Microsoft");
                        _keepSending = false;
                        mailman = null;
                    }
                    else
                    {
                        // The password is used only for hosts other than Google and Microsoft that
                        // have no token.
                        mailman.SmtpPassword = settings.Password;
                        MqEventLog.LogInformation("Using basic auth for mail, for " + mailman.SmtpUsername);
                    }
                }
                else
                {
                    _keepSending = false;
                    mailman = null;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
                // The partly configured mailman is still returned, but sending is blocked through
                // _keepSending.
                _keepSending = false;
            }
            return mailman;
        }

        /// <summary>
        /// A null mail yields an empty Email. Each Set* helper catches its own exceptions, so a bad
        /// CC entry, for example, does not stop the subject, body or BCC from being set.
        /// </summary>
        private Email CreateMail(MqBaseMail mail)
        {
            var newEmail = new Email();
            try
            {
                if (mail != null) 
                {
                    // set from 
                    SetFrom(newEmail, mail);

                    // recipients
                    SetRecipients(newEmail, mail);

                    SetCC(newEmail, mail);

                    newEmail.Subject = mail.Subject;

                    // The HTMLBody flag decides whether BodyText goes in as an HTML body or as
                    // plain text.
                    if (mail.HTMLBody)
                    {
                        newEmail.SetHtmlBody(mail.BodyText);
                    }
                    else
                    {
                        newEmail.Body = mail.BodyText;
                    }

                    SetAttachments(newEmail, mail);
                    SetBCC(newEmail, mail);

                    newEmail.ReplyTo = mail.ReplyTo;
                    newEmail.ReturnReceipt = mail.RequireReceipt;
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
            return newEmail;
        }

        /// <summary>
        /// Falls back to the SMTP username when the sender is empty or contains ADMINMAIL. For
        /// example, a From containing ADMINMAIL goes out from the SMTP account.
        /// </summary>
        private void SetFrom(Email newEmail, MqBaseMail mail)
        {
            try
            {
                newEmail.From = mail.From;
                if (string.IsNullOrEmpty(newEmail.From) || mail.From.Contains(ADMINMAIL))
                {
                    newEmail.From = _mailman.SmtpUsername;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false when closing fails or _mailman is null, because the resulting exception is
        /// caught and logged.
        /// </summary>
        public bool Close()
        {
            bool retValue = false;
            try
            {
                retValue = _mailman.CloseSmtpConnection();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
            return retValue;
        }

        /// <summary>
        /// Each ';'-separated entry is parsed into a display name and an address, and every parsed
        /// pair is added with no filtering.
        /// </summary>
        private void SetBCC(Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!string.IsNullOrEmpty(mail.BCC))
                {
                    foreach (string bcc in mail.BCC.Split(';'))
                    {
                        string email = string.Empty;
                        string name = string.Empty;
                        MqUtilsNET.Email.Parse(bcc, ref name, ref email);

                        newEmail.AddBcc(name, email);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// An address of exactly "0" is skipped, because "0" cannot contain ADMINMAIL. Every other
        /// non-empty parsed address is added as a To recipient.
        /// </summary>
        private void SetRecipients(Email newEmail, MqBaseMail mail)
        {
            string email = null;
            string name = null;

            try
            {
                var recipients = mail.Recipients;
                if (!string.IsNullOrEmpty(recipients))
                {
                    foreach (string recipient in recipients.Split(';'))
                    {
                        MqUtilsNET.Email.Parse(recipient, ref name, ref email);

                        if (!string.IsNullOrEmpty(email))
                        {
                            if (email != "0" || email.Contains(ADMINMAIL))
                            {
                                newEmail.AddTo(name, email);
                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        private void SetCC(Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!string.IsNullOrEmpty(mail.CC))
                {
                    foreach (string ccRecipient in mail.CC.Split(';'))
                    {
                        string email = string.Empty;
                        string name = string.Empty;
                        MqUtilsNET.Email.Parse(ccRecipient, ref name, ref email);

                        newEmail.AddCC(name, email);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Split always returns at least one element, so the Count check always passes. Empty
        /// entries are skipped, so "a.pdf;;b.pdf;" attaches two files.
        /// </summary>
        private void SetAttachments(Email newEmail, MqBaseMail mail)
        {
            try
            {
                List<String> attachments = mail.Attachments.Split(';').ToList();

                if (attachments.Count > 0)
                {
                    foreach (string attachment in attachments)
                    {
                        if (!string.IsNullOrEmpty(attachment))
                        {
                            newEmail.AddFileAttachment(attachment);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs only with both a session and a mail manager. The loop stops at the first id that is
        /// zero or negative, or as soon as KeepSending is false, and skips all remaining projects.
        /// Close runs once after the loop, not after each project.
        /// </summary>
        public void SendAllProjects()
        {
            try
            {
                // Process all active projects
                if (_session != null && _mailman != null)
                {
                    var serviceType = "Notifications";
                    var allProjects = _session.Projects.GetProjectsToService(serviceType);
                    foreach (var id in allProjects)
                    {
                        if (KeepSending() && id > 0)
                        {
                            var project = _session.Projects.Get(id);
                            SendMails(project); // send with this sendmail object
                        }
                        else
                        {
                            // SmtpFailReason is logged to record why sending stopped.
                            MqEventLog.LogError("STMP Fail=" + _mailman.SmtpFailReason, MqEventLog.EventLogLevel.Warning);
                            break;
                        }
                    }
                    Close();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex.ToString() + " stack:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true whenever _mailman is null, so a caller that never got a mail manager is not
        /// stopped here.
        /// </summary>
        private bool KeepSending()
        {
            bool retValue = true; // so it does not break in testmode
            try
            {
                if (_mailman != null)
                {
                    retValue = _keepSending;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retValue;
        }
    }
#endregion
}
