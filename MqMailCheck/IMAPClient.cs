/*
 * Polls one mailbox over IMAP and hands new messages to a MailboxProcessor. ProcessIncomingEmails
 * calls GetMessages, which creates a fresh Chilkat Imap connection through Initialize, logs in
 * with an OAuth access token when a configuration record exists and with the password otherwise,
 * selects the Inbox, and searches for UIDs from a start point onward. ChilkatHelper then fetches
 * those UIDs over that same connection, and the connection is closed afterwards. The start UID is
 * either one past the last processed UID or is found by date through GetUIDOfTimestamp, and at
 * most BundleSize UIDs are taken per run. QueryEmails follows a separate path over an explicit UID
 * range.
 */
using System;
using System.Collections.Generic;
using Chilkat;
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;
using IMAP = Chilkat.Imap;
using Email = Chilkat.Email;
using PROJECT = MqCenCore.VNProject.ProjTemplate;

namespace MqMailCheck
{
    class IMAPClient
    {
        #region Instance Variables --------------------------------------------
        /// <summary>
        /// Supplies Debug, UseTidyDLL, BundleSize and the optional TimestampFirstEmailToProcess
        /// override.
        /// </summary>
        private MailIntegrationParameters _integrParams;

        private MqMailIntegration _integration = null;
        private MqCensusSessionCore _session = null;
        /// <summary>
        /// Replaced by a new object each time Initialize runs, so Login, Search and the fetches
        /// work only after Initialize has been called.
        /// </summary>
        private IMAP _imap;

        /// <summary>
        /// 993 is the standard port for IMAP over implicit TLS and 143 the standard port for plain
        /// IMAP; Initialize takes the port from the integration itself.
        /// </summary>
        public const int DEFAULT_PORT = 993;
        public const int UNSECURE_PORT = 143;
        public readonly string MAILBOX = "Inbox";
        /// <summary>
        /// SASL mechanism in which Login receives an OAuth access token in place of the password.
        /// </summary>
        public const string AUTH_METHOD = "XOAUTH2";

        #endregion

        #region IMAPClient() --------------------------------------------------
        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;

            _session = _integration.Project.Session;
            
        } // end IMAPClient() -------------------------------------------------
        #endregion

        #region internal void ProcessIncomingEmails() -------------------------
        /// <summary>
        /// The order matters: GetMessages connects and logs in, the UIDs are fetched over the live
        /// _imap connection, the mail is processed, and only then is the connection closed.
        /// </summary>
        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                List<string> messageUIDList = GetMessages();
                ChilkatHelper chilkatHelper = new ChilkatHelper(_integration);

                // Passing _imap makes ChilkatHelper fetch over this connection instead of the
                // MailMan path.
                List<MqEMail> incomingMessageList = chilkatHelper.GetEmailsFromUIDs(
                    messageUIDList, false, true, _imap, _integrParams);

                if (incomingMessageList != null)
                {
                    mailboxProcessor.ProcessEmails(incomingMessageList, false, true);
                }

                if (_imap != null)
                {
                    _imap.Disconnect();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        } // end ProcessIncomingEmails() --------------------------------------
        #endregion

        #region private List<string> GetMessages() ----------------------------
        /// <summary>
        /// Returns the UIDs as strings, capped at BundleSize. The list is empty when there is no
        /// message on or after the timestamp, when the search fails, or when an exception occurs.
        /// </summary>
        private List<string> GetMessages()
        {
            List<string> messageUIDList = new List<string>();
            // Id of the configuration item whose record, if present, holds the OAuth access token.
            int ciID = _integration.ConfigurationItemID;

            try
            {
                bool blnLoggedIn = Initialize(_integration, _integration.Project, _session);
                if (!blnLoggedIn)
                {
                    MqEventLog.LogError("Error on Initialize:" + _imap.LastErrorText, MqEventLog.EventLogLevel.Normal);
                }
                else
                {
                    // The existence of this record alone decides between password and XOAUTH2
                    // login.
                    DtsRecord oauthRecord = _session.Projects.Get(PROJECT.ConfigurationItem).Records.GetRecord(ciID, true);

                    if (oauthRecord == null)
                    {
                        // do password auth
                        MqEventLog.LogInformation("NO OAUTH For this Account:" + _integration.Name);
                        blnLoggedIn = _imap.Login(_integration.Mailbox, _integration.Password);
                    }
                    else
                    {
                        // do OAUTH2 auth
                        _imap.VerboseLogging = true;
                        MqEventLog.LogInformation("Using OAUTH access token for this account:" + _integration.Name);
                        _imap.AuthMethod = AUTH_METHOD;
                        // The stored access token is passed in the password slot, which XOAUTH2
                        // expects.
                        blnLoggedIn = _imap.Login(_integration.Mailbox, oauthRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
                    }
                    
                    MqEventLog.LogInformation("Trying to log in to :" + _imap.ConnectedToHost);
                    //  Login
                    if (!blnLoggedIn)
                    {
                        MqEventLog.LogError("IMAPClient.GetMessages Error from imap:" + _imap.LastErrorText);
                    }
                    else
                    {
                        //  Select an IMAP mailbox
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " +
                                                  _integration.Mailbox + ", now opening Inbox.");
                        //  Select an IMAP mailbox
                        blnLoggedIn = _imap.SelectMailbox(MAILBOX);
                        if (!blnLoggedIn)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }
                    MessageSet messageSet = null;
                    // For example, a stored last UID of 500 yields 501, and a stored value of 0
                    // makes the start point come from the integration's timestamp.
                    int intUIDToProcess = GetUIDToProcess(_integration, _imap);

                    // When this override is set it replaces the stored start point completely, so
                    // a stored UID of 500 is ignored and the start is looked up by date instead.
                    if (_integrParams.TimestampFirstEmailToProcess != DateTime.MinValue)
                    {
                        intUIDToProcess = GetUIDOfTimestamp(_imap, _integrParams.TimestampFirstEmailToProcess);
                    }
                    // 0: no message on or after the timestamp, so there is nothing to fetch yet.
                    if (intUIDToProcess == 0)
                    {
                        return messageUIDList;
                    }
                    // Searches for the range "UID 501:*", where * is the highest UID in the
                    // mailbox. IMAP treats such a range as unordered, so if 501 is above every
                    // UID, the newest message (say 500) is matched anyway.
                    messageSet = _imap.Search("UID " + intUIDToProcess + ":*", true);

                    if (!_imap.LastMethodSuccess)
                    {
                        // Error text holding only the unlock notice is not treated as a real
                        // failure and is not logged.
                        if (!_imap.LastErrorText.Contains("Component successfully unlocked using purchased unlock code."))
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }
                    else
                    {
                        if (messageSet != null)
                        {
                            int count = messageSet.Count;

                            MqEventLog.LogInformation($"IMAPClient.GetMessages, Found {count} new emails to process for mailbox {_integration.Mailbox} but will process a max of {_integrParams.BundleSize}", MqEventLog.EventLogLevel.Minimal);

                            // For example, 120 matches with a BundleSize of 50 take only the first
                            // 50 ids of the set; the rest are picked up on later runs because the
                            // start UID moves forward.
                            if (count > _integrParams.BundleSize)
                            {
                                count = _integrParams.BundleSize;
                            }

                            for (int i = 0; i < count; i++)
                            {
                                // With a start of 501, UID 500 is dropped here. The dropped id
                                // still counts toward the cap, so that run's bundle holds one UID
                                // fewer.
                                if (messageSet.GetId(i) != (intUIDToProcess - 1)) // Yahoo seems to return the last message processed as well
                                {
                                    messageUIDList.Add(messageSet.GetId(i).ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return messageUIDList;

        } // end GetMessages() ------------------------------------------------
        #endregion

        #region private bool Initialize(MqMailIntegration integration, VNProject project, MqCensusSessionCore session) 
        /// <summary>
        /// Purpose: Initialize, login to mail server, and create representation of the outlook mailbox folder
        /// </summary>
        /// <param name="integration"></param>
        /// <param name="project"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        private bool Initialize(MqMailIntegration integration, 
            VNProject project, 
            MqCensusSessionCore session)
        {
            // Builds and configures a new Imap object and connects to the host, but does not log
            // in. It returns true only if one of the two Connect attempts succeeded, and returns
            // false if an exception is thrown.
            MqEventLog.LogInformation("Starting Initialize");
            bool blnSuccess = false;

            try
            {
                _imap = new IMAP();
                _imap.KeepSessionLog = true;

                _imap.Ssl = true;
               
                _imap.Port = integration.Port;

                // Turning AutoFix off stops Chilkat from changing the Ssl and StartTls settings to
                // suit the port, so the explicit settings here and in the fallback below take
                // effect.
                _imap.AutoFix = false;
                _imap.UnlockComponent(MqChilkat.UNLOCK_CODE);
                // With PeekMode on, fetching leaves messages unseen on the server. This is chosen
                // when either the integration parameters or the session's DebugMode setting ask
                // for debug.
                if (_integrParams.Debug || session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.DebugMode) == YesNo.Values.yes)
                {
                    _imap.PeekMode = true;
                }
                else
                {
                    _imap.PeekMode = false;
                }
                int ciID = integration.ConfigurationItemID;
                DtsRecord oauthRecord = session.Projects.Get(PROJECT.ConfigurationItem).Records.GetRecord(ciID, false);

                if (oauthRecord != null)
                {
                    Oauth2 oAuth2Obj = new Oauth2(ciID, session);
                }
                // A zero value, whether unset or explicitly 0, falls back to MailboxProcessor's
                // default; the read timeout below follows the same rule.
                int timeOutInt = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.MailIntegrationConnect, project));
                if (timeOutInt == 0)
                {
                    timeOutInt = MailboxProcessor.CONNECTION_TIMEOUT_DEFAULT;
                }
                //Added For SetTimeOut values on Connect
                _imap.ConnectTimeout = timeOutInt;

                int readTimeOutInt = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.MailIntegrationRead, project));
                if (readTimeOutInt == 0)
                {
                    readTimeOutInt = MailboxProcessor.READ_TIMEOUT_DEFAULT;
                }
                //Added For SetTimeOut values on Read
                _imap.ReadTimeout = readTimeOutInt;

                // Proxy settings are copied onto the connection only when the record exists and
                // its method field is non-empty.
                DtsRecord rec = session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.HTTPProxy, 493);
                if (rec != null)
                {
                    FieldValueCollection fvc = rec.GetFieldValues(new int[] { ConfigurationItem.DtsFields.Method.ID, ConfigurationItem.DtsFields.Domain.ID,
                        ConfigurationItem.DtsFields.HostName.ID, ConfigurationItem.DtsFields.Port.ID, ConfigurationItem.DtsFields.Username.ID, ConfigurationItem.DtsFields.Password.ID });
                    _imap.HttpProxyAuthMethod = fvc.Get(ConfigurationItem.DtsFields.Method).ValueS;
                    if (!string.IsNullOrEmpty(_imap.HttpProxyAuthMethod))
                    {
                        _imap.HttpProxyDomain = fvc.Get(ConfigurationItem.DtsFields.Domain).ValueS;
                        _imap.HttpProxyHostname = fvc.Get(ConfigurationItem.DtsFields.HostName).ValueS;
                        _imap.HttpProxyPort = fvc.Get(ConfigurationItem.DtsFields.Port).ValueL;
                        _imap.HttpProxyUsername = fvc.Get(ConfigurationItem.DtsFields.Username).ValueS;
                        // The proxy password is stored encrypted and is decrypted before it is
                        // handed to Chilkat.
                        _imap.HttpProxyPassword = MqCenUtils.Decrypt(fvc.Get(ConfigurationItem.DtsFields.Password).ValueS);
                    }
                }

                // The first attempt uses implicit SSL on integration.Port. On failure, the
                // connection is retried on the same port as plain IMAP upgraded with STARTTLS.
                blnSuccess = _imap.Connect(integration.Hostname);
                MqEventLog.LogInformation("ImapConnected to :" + integration.Hostname);
                if (!blnSuccess)
                {
                    MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                    _imap.AutoFix = false;
                    _imap.StartTls = true;
                    _imap.Ssl = false;                    
                    blnSuccess = _imap.Connect(integration.Hostname);
                }
                MqEventLog.LogInformation($"IMAPClient.Initialize IMAP is using a Connect timeout of '{timeOutInt}' as well as a Read timeout of '{readTimeOutInt}'.");
            } // end try
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            } // end catch

            return blnSuccess;

        } // end Initialize() --------------------------------------------------
        #endregion
        #region private int GetUIDToProcess(MqMailIntegration integration, IMAP imap)
        /// <summary>
        /// Purpose: Returns the UID to start processing emails from.
        /// </summary>
        /// <param name="imap"></param>
        /// <returns></returns>
        private int GetUIDToProcess(MqMailIntegration integration, IMAP imap)
        {
            int intReturnUIDToProcess = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);
            MqEventLog.LogInformation($"IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: {intReturnUIDToProcess} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Minimal);

            if (intReturnUIDToProcess == 0)
            {
                MqEventLog.LogInformation($"IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails for the first time, get the message UID of this timestamp (local date): {integration.TimeStamp.ToLocalTime()} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Minimal);
                //No integration into the database so far.  Get message UID of timestamp for the when we will begin processing and save to the database.
                intReturnUIDToProcess = GetUIDOfTimestamp(imap, integration.TimeStamp);

                MqEventLog.LogInformation($"IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this timestamp is: {intReturnUIDToProcess} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Minimal);
            }
            else
            {
                //Bug fix: we need to up the message by one so we don't reprocess the same one.
                intReturnUIDToProcess = intReturnUIDToProcess + 1;
            }

            return intReturnUIDToProcess;
        } // end GetUIDToProcess() --------------------------------------------
        #endregion
        #region private int GetUIDOfTimestamp(IMAP imap, DateTime emailTimestamp)
        /// <summary>
        /// Purpose: Returns the message id of the time stamp of the first email received on or after the set timestamp of last email processed
        /// </summary>
        /// <param name="imap"></param>
        /// <param name="emailTimestamp"></param>
        /// <returns></returns>
        private int GetUIDOfTimestamp(IMAP imap, DateTime emailTimestamp)
        {
            uint returnUID = 0;
            try
            {
                MessageSet messageSet = null;

                // IMAP search dates use the form day-month-year with an abbreviated month name,
                // for example 05-Mar-2020 style; the timestamp is first converted to local time to
                // pick the day.
                string sinceDate = emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy");
                messageSet = imap.Search("SINCE \"" + sinceDate + "\"", true);

                if (imap.LastMethodSuccess)
                {
                    if (messageSet != null)
                    {
                        if (messageSet.Count > 0)
                        {
                            for (int i = 0; i < messageSet.Count; i++)
                            {
                                uint messageUID = messageSet.GetId(i);
                                // Only the headers are downloaded, which is enough to read the
                                // date.
                                Email email = imap.FetchSingleHeader(messageUID, true);
                                DateTime emailDate = email.EmailDate;
                                CkDateTime emailDateChilkat = email.GetDt(); // Task 4985:  Fixes issue while converting .00 millisecs timestamp (2009-01-01T13:14:16.00Z), Chilkat sometimes fails for such time stamp
                                // The CkDateTime value replaces EmailDate only when GetDt
                                // succeeded; otherwise EmailDate is kept.
                                if (email.LastMethodSuccess)
                                {
                                    emailDate = emailDateChilkat.GetAsDateTime(false);
                                }
                                if (emailDate >= emailTimestamp)
                                {
                                    returnUID = messageUID;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // Returns 0 when no message qualifies, when the search fails, or when an exception is
            // thrown, and callers read 0 as nothing to fetch.
            return (int)returnUID;
        } // end GetUIDOfTimestamp() ------------------------------------------
        #endregion

        #region public List<string> QueryEmails(string fromUID, string toUID) --
        /// <summary>
        /// (For Testing) Pull emails from a range of message UIDs
        /// </summary>
        /// <param name="fromUID">range start</param>
        /// <param name="toUID">range end</param>
        /// <returns>List of UID of messages</returns>
        public List<string> QueryEmails(string fromUID, string toUID)
        {
            List<string> messageUIDList = new List<string>();
            try
            {
                bool blnLoggedIn = Initialize(_integration, _integration.Project,
                                              _session);
                if (!blnLoggedIn)
                {
                    MqEventLog.LogError(_imap.LastErrorText);
                }
                else
                {
                    //  Login
                    blnLoggedIn = _imap.Login(_integration.Mailbox, _integration.Password);
                    if (!blnLoggedIn)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                    else
                    {
                        //  Select an IMAP mailbox
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " +
                                                  _integration.Mailbox + ", now opening Inbox.");
                        //  Select an IMAP mailbox
                        blnLoggedIn = _imap.SelectMailbox(MAILBOX);
                        if (!blnLoggedIn)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                        else
                        {
                            MessageSet messageSet = null;
                            int intFromUIDToProcess = int.Parse(fromUID);

                            MqEventLog.LogInformation("Searching for emails from UID " + intFromUIDToProcess + " to " + toUID);

                            // A toUID that does not parse, such as an empty string, becomes "*".
                            // So fromUID "100" with toUID "" searches "UID 100:*".
                            string toUIDCriteria = uint.TryParse(toUID, out uint parsedToUID) ? parsedToUID.ToString() : "*";
                            messageSet = _imap.Search("UID " + intFromUIDToProcess + ":" + toUIDCriteria, true);

                            if (!_imap.LastMethodSuccess)
                            {
                                MqEventLog.LogError(_imap.LastErrorText);
                            }
                            else
                            {
                                if (messageSet != null)
                                {
                                    int count = messageSet.Count;

                                    MqEventLog.LogInformation(
                                        $"IMAPClient.GetMessages, Found {count} emails in the range for the mailbox {_integration.Mailbox}", MqEventLog.EventLogLevel.Minimal);

                                    for (int i = 0; i < count; i++)
                                    {
                                        uint messageUID = messageSet.GetId(i);

                                        Email email = null;
                                        email = _imap.FetchSingle(messageUID, true);
                                        if (!_imap.LastMethodSuccess)
                                        {
                                            MqEventLog.LogError(_imap.LastErrorText);
                                        }

                                        if (email != null)
                                        {
                                            MqEMail mqEMail = new MqEMail();
                                            // The loaded MqEMail is not kept. Only the UID goes
                                            // into the result, and only for messages that were
                                            // fetched.
                                            mqEMail.Load(email, _integration.Project, _imap != null, _integrParams.UseTidyDLL);
                                            messageUIDList.Add(messageSet.GetId(i).ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.Minimal);
                                }
                            }
                        }
                    }
                    // Reached only after a successful connect, whether or not login or the search
                    // succeeded.
                    if (_imap != null)
                    {
                        _imap.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return messageUIDList;
        } // end QueryEmails() -------------------------------------------------
        #endregion
    }
}
