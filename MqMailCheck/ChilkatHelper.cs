/*
 * Turns a list of message UIDs into MqEMail objects for one mail integration. GetEmailsFromUIDs
 * walks the UIDs in order, and GetEmail fetches each one through FetchAEmail and loads it into an
 * MqEMail. FetchAEmail uses the IMAP connection the caller passes in, or, when that is null, a
 * Chilkat MailMan held in a field and created lazily by InitializeChilkatManager. Messages whose
 * fetch returns nothing are left out of the result. Errors are logged rather than thrown, so the
 * caller always receives a list, possibly empty.
 */
using System;
using System.Collections.Generic;
using Chilkat;
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;
using PROJECT = MqCenCore.VNProject.ProjTemplate;
using IMAP = Chilkat.Imap;
using Email = Chilkat.Email;

namespace MqMailCheck
{
    class ChilkatHelper
    {
        #region Instance Variables ---------------------------------------------
        /// <summary>
        /// Created on the first GetEmailsFromUIDs call that has a non-null UID list, then reused by
        /// later calls on the same instance; FetchAEmail reads it only when no IMAP object is
        /// passed.
        /// </summary>
        private MailMan _chilkatMailManager = null;
        /// <summary>
        /// Supplies the Project handed to MqEMail.Load, the Mailbox name used in error logs, and
        /// MarkRecentlySeenEmailAsFailed for messages that fail to load.
        /// </summary>
        private MqMailIntegration _mailIntegration;
        #endregion

        #region public ChilkatHelper(MqMailIntegration mailIntegration) --------
        public ChilkatHelper(MqMailIntegration mailIntegration)
        {
            _mailIntegration = mailIntegration;
        }
        #endregion
        #region public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic) --------
        /// <summary>
        /// Results keep the order of messageUIDList. A null list gives an empty list, and an
        /// exception part way through returns the messages gathered so far. The two bool flags are
        /// not read here.
        /// </summary>
        public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList,
            bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, IMAP imap, MailIntegrationParameters integrParams)
        {
            List<MqEMail> chilkatMessageList = new List<MqEMail>();

            try
            {
                if (messageUIDList != null)
                {
                    // A MailMan is created when there is none yet (POP3 passes in the one it set
                    // up). FetchAEmail falls back to it when imap is null.
                    if (_chilkatMailManager == null)
                        InitializeChilkatManager();

                    #region Get emails
                    // One-based counter used only for the progress log, so a list of three UIDs
                    // logs "1 of 3", "2 of 3" and "3 of 3".
                    int i = 1;
                    foreach (string UID in messageUIDList)
                    {
                        MqEventLog.LogInformation($"Processing message {i} of {messageUIDList.Count} with UID: {UID}", MqEventLog.EventLogLevel.Normal);
                        MqEMail mqEmail = GetEmail(UID, imap, integrParams);
                        if (mqEmail != null)
                        {
                            chilkatMessageList.Add(mqEmail);
                        }
                        i++;
                    }
                    #endregion Get emails
                } // if messageUIDList is not null
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return chilkatMessageList;
        }
        #endregion
        #region private MqEMail GetEmail(string messageUID) ---------------------
        /// <summary>
        /// Returns null when the fetch yields no message or throws. When Load returns false the
        /// MqEMail object is still returned; only the warning and the failed mark record the
        /// failure.
        /// </summary>
        private MqEMail GetEmail(string messageUID, IMAP imap, MailIntegrationParameters integrParams)
        {
            MqEMail mqEmail = null;
            try
            {
                Email email = null;
                email = FetchAEmail(imap, messageUID);
                if (email != null)
                {
                    mqEmail = new MqEMail();
                    // Passing imap != null tells Load whether the message came over IMAP or
                    // through the MailMan path.
                    if (!mqEmail.Load(email, _mailIntegration.Project, imap != null, integrParams.UseTidyDLL))
                    {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.", MqEventLog.EventLogLevel.Normal);
                        // In Debug mode the failed message is only logged, and nothing is recorded
                        // on the integration.
                        if (_mailIntegration != null && !integrParams.Debug)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + ex.Message, MqEventLog.EventLogLevel.Normal);
            }

            return mqEmail;
        }
        private Email FetchAEmail(IMAP imap, string messageUID)
        {
            Email email = null;
            if (imap != null)
            {
                // IMAP UIDs are unsigned integers. A UID that does not parse, such as "abc",
                // produces null with no error logged, and GetEmail then skips it.
                if (uint.TryParse(messageUID, out var parsedID))
                {
                    // The true argument makes Chilkat treat the number as a UID rather than a
                    // sequence number, and the full message is downloaded.
                    email = imap.FetchSingle(parsedID, true);
                    if (!imap.LastMethodSuccess)
                    {
                        MqEventLog.LogError(imap.LastErrorText);
                    }
                }
            }
            else
            {
                // Fetch full email using Chilkat
                email = _chilkatMailManager.FetchEmail(messageUID);
            }
            return email;
        }
        #endregion
        #region internal MailMan InitializeChilkatManager() ---------------------
        /// <summary>
        /// Purpose: To initialize and unlock chilkat manager
        /// </summary>
        /// <returns>MailMan</returns>
        internal MailMan InitializeChilkatManager()
        {

            // If construction or unlocking throws, the error is logged and the method still
            // returns whatever the field then holds.
            try
            {
                //  Create a new mail manager object
                _chilkatMailManager = new MailMan();

                _chilkatMailManager.UnlockComponent(MqChilkat.UNLOCK_CODE);
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine +
                                         "Additional Info: " + e.Message);
            }

            // return the object
            return _chilkatMailManager;

        } // end InitializeChilkatManager() ------------------------------------
        #endregion
    }
}
