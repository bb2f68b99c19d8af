/*
 * Drives incoming mail integration for one mailbox of a project and sends test outgoing mail.
 * ProcessIncoming picks POP, IMAP or MAPI from the integration's port and hands off to the
 * matching client. The POP and IMAP clients call back into ProcessEmails, while MAPI results are
 * passed to it here. Each email goes through ShouldProcessEmail (duplicate Message-ID, timestamp,
 * sender and recipient checks) before the integration's ProcessMail, and the outcome is marked as
 * processed or failed unless debug mode is on. TestOutgoing sends one test message through either
 * VNSmtpSender or Chilkat, depending on a session setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using MqUtilsNET;
using MqRulesNET;
using MqCenCore;
using VNMSOffice;
using MqPop;


using Chilkat;

namespace MqMailCheck
{
    public class MailboxProcessor
    {
        MqMailIntegration _mailIntegration;
        VNProject _project;

        MailIntegrationParameters _integrParams;
        public const int CONNECTION_TIMEOUT_DEFAULT = 15;
        public const int READ_TIMEOUT_DEFAULT = 15;
        public const string TEST_EMAIL_ADDRESS = "support@mailhost.example";


        /// <summary>
        /// Overwrites the integration's IntegrationParameters with integrParams, so the integration
        /// holds these parameters before any client is built from it.
        /// </summary>
        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _mailIntegration = integration;
            _mailIntegration.IntegrationParameters = integrParams;
            _project = project;
            _integrParams = integrParams;
        }

        /// <summary>
        /// Runs one polling pass: it chooses the protocol, runs the incoming pass, then reports the
        /// emails the integration lists as unprocessed. Exceptions are caught and logged rather
        /// than passed to the caller.
        /// </summary>
        public void ProcessIncoming()
        {
            try
            {
                EmailProtocol usageProtocol = EmailProtocol.IMAP; // Uses IMAP by default
                // IMAP is kept only for the two IMAP ports, and any other port falls to POP. Port
                // 7830 is checked last, so it overrides either choice with MAPI.
                if (_mailIntegration.Port != IMAPClient.DEFAULT_PORT && _mailIntegration.Port != IMAPClient.UNSECURE_PORT)
                    usageProtocol = EmailProtocol.POP;
                
                // 7830 is a port used to relay email via Outlook MAPI
                if (_mailIntegration.Port == 7830)
                    usageProtocol = EmailProtocol.MAPI;

                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + _mailIntegration.EMailAddress + "], which is part of project [" + _project.Name +
                    "]. Using:" + usageProtocol + " Using the port:" + _mailIntegration.Port, MqEventLog.EventLogLevel.DebugRules);

                // Fetching and processing run first, before the unprocessed list is read below.
                ProcessIncoming(usageProtocol);

                ArrayList unprocessedEmails = _mailIntegration.GetUnprocessedEmails();
                int messageNumber = 1;

                if (unprocessedEmails.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + unprocessedEmails.Count + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.DebugRules);
                    // Each UID is only logged with its 1-based position; for example, the second
                    // of three reads "Processing message 2 of 3".
                    foreach (string emailUid in unprocessedEmails)
                    {
                        MqEventLog.LogInformation("Processing message " + messageNumber + " of " + unprocessedEmails.Count + " with UID '" + emailUid + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)", MqEventLog.EventLogLevel.DebugRules);
                        messageNumber++;
                    }
                }
                else
                    MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.DebugApp);
            }
            catch (MqException mEx)
            {
                MqEventLog.LogError(mEx);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Processes the given emails.
        /// </summary>
        /// <param name="mqEmails">The list of e-mails</param>
        /// <param name="blnEnableTimestampLogic">Whether or not to enable timestamp logic</param>
        /// <param name="keepHistoryOfEachEmailProcessed">Whether or not to store processing history for each e-mail in the database (IM_MailLoop table)</param>
        internal void ProcessEmails(List<MqEMail> mqEmails, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            // ProcessEmail catches its own exceptions, so one bad email normally does not end the
            // loop. Anything that still escapes stops the remaining emails and is logged here.
            try
            {
                // We're creating the actual tickets here.
                foreach (MqEMail mqEmail in mqEmails)
                {
                    ProcessEmail(mqEmail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Processes the given e-mail.
        /// </summary>
        /// <param name="mqEmail">The MqEmail to process</param>
        /// <param name="blnEnableTimestampLogic">Whether or not to enable timestamp logic</param>
        /// <param name="keepHistoryOfEachEmailProcessed">Whether or not to store this processing history in the database (IM_MailLoop table)</param>
        /// <returns>Success or not</returns>
        bool ProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            // This stays false for a null email, which is skipped and reported as success. If an
            // exception is thrown, the return value reflects emailFailed as it stood at that
            // moment.
            bool emailFailed = false;
            // This value appears in the error log if the exception occurs before the UID is read.
            string messageUid = "--";
            try
            {
                if (mqEmail != null)
                {
                    messageUid = mqEmail.UID;
                    // Emails that are rejected (duplicate Message-ID, older than the timestamp
                    // with timestamp logic on, or missing From or Recipients) count as failed, so
                    // they get the failed mark below.
                    if (ShouldProcessEmail(mqEmail, blnEnableTimestampLogic))
                    {
                        bool blnSuccess = _mailIntegration.ProcessMail(mqEmail, blnEnableTimestampLogic,
                                                                       keepHistoryOfEachEmailProcessed);

                        if (blnSuccess)
                            emailFailed = false;
                        else
                        {
                            emailFailed = true;
                            MqEventLog.LogInformation("Failed message with UID " + messageUid + " in mailbox " +
                                                   _mailIntegration.Mailbox + "\n" + "Mail:\n" + mqEmail.ToString(),
                                                   MqEventLog.EventLogLevel.DebugRules);
                        }
                    } // End should process
                    else
                        emailFailed = true;

                    // With Debug set, neither mark is written, leaving the email's recorded state
                    // unchanged. Both marking calls take the UID with the message date and the UTC
                    // date.
                    if (_mailIntegration != null && !_integrParams.Debug)
                    {
                        if (!emailFailed)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsProcessed(messageUid, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                        }
                        else
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUid, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the UID and mailbox but not rethrown, so ProcessEmails
                // moves on to the next email.
                MqEventLog.LogError("Failed to process email with UID: " + messageUid + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + ex.Message, MqEventLog.EventLogLevel.DebugRules);
            }
            return !emailFailed;
        }

        /// <summary>
        /// Sends one message to sendToEmail, or to TEST_EMAIL_ADDRESS when that is null or empty,
        /// and logs whether the server accepted it. A SendmailUsesSmtpDotNet setting of 1 selects
        /// VNSmtpSender; any other value selects Chilkat MailMan. All exceptions are logged, not
        /// thrown.
        /// </summary>
        public void TestOutgoing(string sendToEmail, SMTPSettings settings)
        {

            try
            {
                if (string.IsNullOrEmpty(sendToEmail))
                    sendToEmail = TEST_EMAIL_ADDRESS;

                if (_project.Session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.SendmailUsesSmtpDotNet) == 1)
                {
                   
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP .Net ", MqEventLog.EventLogLevel.DebugRules);
                    MqEventLog.LogInformation("before entering the initialize():");
                    VNSmtpSender sender = InitializeSMTPSender(settings, _project.Session);
                    VNEmail email = new VNEmail();
                    email.AddTo("", sendToEmail);
                    email.Subject = "Test Email via SMTP";
                    email.Body = "Test Email via SMTP";
                    string from = _project.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFromAddress);
                    // The sender address falls back to the SMTP username when the EmailFromAddress
                    // setting is null, empty or whitespace; the Chilkat branch applies the same
                    // rule.
                    if (string.IsNullOrWhiteSpace(from))
                        from = settings.Username;
                    email.SetFrom("", from);
                    MqEventLog.LogInformation("before entering the send():");

                    // Only the result of Send is logged. InitializeSMTPSender returns a sender
                    // even when its setup failed, so a setup problem shows up here as a failed or
                    // throwing send.
                    if (sender.Send(email))
                        MqEventLog.LogInformation("The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + sender.Host, MqEventLog.EventLogLevel.DebugRules);
                    else
                        MqEventLog.LogInformation("The email to " + sendToEmail + " was NOT SENT successful.", MqEventLog.EventLogLevel.DebugRules);

                 
                }
                else
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP Chilkat ", MqEventLog.EventLogLevel.DebugRules);
                    // This is called on the passed settings before any field is read, so the host,
                    // credentials and port used are whatever LoadFromDB leaves in that object. The
                    // .NET branch does the same inside InitializeSMTPSender.
                    settings.LoadFromDB(_project.Session, true);
                    Chilkat.MailMan sender = new Chilkat.MailMan();
                    sender.SmtpHost = settings.Host;
                    sender.SmtpUsername = settings.Username;
                    sender.SmtpPassword = settings.Password;
                    sender.SmtpPort = settings.Port;
                    // The OAuth2 token is applied only when it is non-empty; otherwise Chilkat
                    // gets only the username and password set above. This branch does not copy SSL
                    // or the login domain.
                    if (!String.IsNullOrEmpty(settings.Oauth2))
                        sender.OAuth2AccessToken = settings.Oauth2;

                    MqEventLog.LogInformation("before entering the from:");
                    Chilkat.Email email = new Chilkat.Email();
                    email.AddTo("", sendToEmail);
                    email.Subject = "Test Email via SMTP";
                    email.Body = "Test Email via SMTP";
                    string from = _project.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFromAddress);
                    if (string.IsNullOrWhiteSpace(from))
                        from = settings.Username;
                    email.From = from;

                    if (sender.SendEmail(email))
                        MqEventLog.LogInformation("The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + sender.SmtpHost, MqEventLog.EventLogLevel.DebugRules);
                    else
                        MqEventLog.LogInformation("The email to " + sendToEmail + " was NOT SENT successful.", MqEventLog.EventLogLevel.DebugRules);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a VNSmtpSender from settings after calling LoadFromDB. If loading or any
        /// assignment throws, the error is logged and the sender is returned with only the fields
        /// set up to that point.
        /// </summary>
        private VNSmtpSender InitializeSMTPSender(SMTPSettings settings, MqCensusSessionCore session)
        {
            VNSmtpSender sender = new VNSmtpSender();

            try
            {
                settings.LoadFromDB(session, true);
                sender.Host = settings.Host;
                sender.Port = settings.Port;
                sender.Username = settings.Username;
                sender.Password = settings.Password;
                sender.LoginDomain = settings.LoginDomain;
                sender.EnableSsl = settings.EnableSsl;
                // Logs the host, port, username, SSL flag and login domain at Warning level; the
                // password is left out.
                MqEventLog.LogInformation("** SMTP CONFIG **\n" + "Host: " + sender.Host + ", \nPort: " + sender.Port +
                    ", \nUsername: " + sender.Username + ", \nSSL: " + sender.EnableSsl +
                    ", \nLogin Domain: " + sender.LoginDomain, MqEventLog.EventLogLevel.Warning);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return sender;
        }

        /// <summary>
        /// Hands a UID range query to a new IMAPClient whatever the configured port is. Errors are
        /// logged, not thrown.
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            try
            {
                IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);
                imapClient.QueryEmails(fromUID, toUID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Applies three checks in order, each only if the previous one passed: duplicate
        /// Message-ID, message date against the integration timestamp, then non-empty From and
        /// Recipients. If any check throws, the error is logged and the current value is returned.
        /// For example, an exception in the duplicate lookup leaves the result true and the email
        /// is processed.
        /// </summary>
        private bool ShouldProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic)
        {
            bool blnShouldProcess = true;

            try
            {
                // Add check to database if Message-Id exists to avoid duplicate records created in Bravovio
                if (!string.IsNullOrEmpty(mqEmail.MessageIDHeader))
                {
                    CyneZo.SQLStatementBuilder sql = new CyneZo.SQLStatementBuilder();
                    // Matches records whose CreatedFromExtEntity ends with ";;" followed by this
                    // Message-ID. An email without a Message-ID header skips this lookup entirely.
                    sql.AddLikeCondition(HDTicket.DtsFields.CreatedFromExtEntity,
                                          "%" + ";;" + mqEmail.MessageIDHeader,
                                          false);
                    int tixId = _project.Records.GetFirstID(sql);
                    if (tixId != CyneZo.ChoiceTable.ID_NotFound) // Found another email with the same Message-ID attribute so we have a duplicate - which we shouldn't process but that we shouldn't account as a failure.
                    {
                        blnShouldProcess = false;
                        MqEventLog.LogWarning("Email is unique but it is a duplicate on the email server of another email already processed, which created the record:" +
                                              tixId + ". Will not process this email: " + mqEmail.ToString(), MqEventLog.EventLogLevel.Warning);
                    }
                }

                if (blnShouldProcess)
                {
                    // A date equal to the timestamp counts as new. For example, with a timestamp
                    // of 10:00:00, a message at 09:59:30 is older: with blnEnableTimestampLogic
                    // true it is rejected, and otherwise only a warning is logged and it is still
                    // processed.
                    if (mqEmail.MessageDate >= _mailIntegration.TimeStamp)
                        MqEventLog.LogInformation("Message will be processed as expected. The message date UTC '" + mqEmail.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") +
                                                         "' is newer than the integration timestamp UTC '" + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), MqEventLog.EventLogLevel.DebugRules);
                    else
                    {
                        string logMsg = "Message is earlier than the integration timestamp. If IMAP, this may indicate a problem or that you are testing with old emails.";
                        logMsg += "\nMessage Date: " + mqEmail.MessageDate.ToString() + "\n" + "Integration timestamp UTC '" + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + mqEmail.ToString();
                        if (blnEnableTimestampLogic)
                        {
                            blnShouldProcess = false;
                            MqEventLog.LogWarning(logMsg, MqEventLog.EventLogLevel.DebugRules);
                        }
                        else
                            MqEventLog.LogWarning(logMsg);
                    }
                }

                // Check for TO and FROM.
                if (blnShouldProcess)
                {
                    // A null or empty From or Recipients value rejects the email.
                    if (string.IsNullOrEmpty(mqEmail.From) || string.IsNullOrEmpty(mqEmail.Recipients))
                    {
                        blnShouldProcess = false;
                        MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + Environment.NewLine + 
                                              "Message Date: " + mqEmail.MessageDate.ToString() + Environment.NewLine + 
                                              mqEmail.ToString(), MqEventLog.EventLogLevel.DebugRules);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return blnShouldProcess;
        }

        /// <summary>
        /// No member has the value 0, so a default EmailProtocol matches no case in ProcessIncoming
        /// and nothing runs.
        /// </summary>
        public enum EmailProtocol
        {
            POP = 1,
            IMAP = 2,
            MAPI = 3
        }

        /// <summary>
        /// The POP and IMAP clients receive this processor and call ProcessEmails themselves. The
        /// MAPI client returns its emails, which are processed here with timestamp logic off and
        /// history kept. This method catches nothing; when it is called from the parameterless
        /// ProcessIncoming, that method's handlers log the errors.
        /// </summary>
        public void ProcessIncoming(EmailProtocol protocol)
        {
            switch (protocol)
            {
                case EmailProtocol.POP:
                    POPClient popClient = new POPClient(_mailIntegration, _integrParams);
                    popClient.ProcessIncomingEmails(this);
                    break;
                case EmailProtocol.IMAP:
                    IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);
                    imapClient.ProcessIncomingEmails(this);
                    break;
                case EmailProtocol.MAPI:
                    MAPIClient client = new MAPIClient(_mailIntegration, _integrParams);
                    List<MqEMail> emails = client.ProcessIncomingEmails();
                    // An empty MAPI result skips ProcessEmails entirely.
                    if (emails.Count > 0)
                        ProcessEmails(emails, false, true); // Do not use timestamps with MAPI.
                    break;
            }
        }
    }

}
