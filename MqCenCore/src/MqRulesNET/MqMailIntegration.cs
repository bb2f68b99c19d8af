using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// How a pass over the mailboxes runs.
    /// </summary>
    public class MailIntegrationParameters
    {
        /// <summary>
        /// The most messages taken from one mailbox in a pass.
        /// </summary>
        public int BundleSize { get; set; } = 50;
        public bool UseTidyDLL { get; set; }
        /// <summary>
        /// When set, only the integration of this address is processed.
        /// </summary>
        public string OnlyProcessMailbox { get; set; }
        /// <summary>
        /// Nothing is marked as processed, so the same messages are read again.
        /// </summary>
        public bool Debug { get; set; }
        public DateTime TimestampFirstEmailToProcess { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// A project's mail integrations, the rows of tblMailIntegration in its mail data store.
    /// </summary>
    public class MqMailIntegrationManager
    {
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// An MqMailIntegrationCollection of all the project's integrations.
        /// </summary>
        public object GetMailIntegrations()
        {
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(MqMailIntegration.TABLE);
            st.Sort("nID");
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.Mail).ExecuteQuery(st).Tables[0].Rows)
                integrations.Add(new MqMailIntegration(_project, row));
            return integrations;
        }

        /// <summary>
        /// The integration of the address (the first one when the address is empty), or null.
        /// </summary>
        public MqMailIntegration GetMailIntegration(string emailAddress)
        {
            MqMailIntegrationCollection integrations = (MqMailIntegrationCollection)GetMailIntegrations();
            return integrations.Items.FirstOrDefault(i => String.IsNullOrEmpty(emailAddress) ||
                String.Equals(i.EMailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Mail integrations by ID.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        private readonly SortedDictionary<int, MqMailIntegration> _items = new SortedDictionary<int, MqMailIntegration>();

        internal void Add(MqMailIntegration integration)
        {
            _items[integration.ID] = integration;
        }

        internal IEnumerable<MqMailIntegration> Items
        {
            get { return _items.Values; }
        }

        /// <summary>
        /// The IDs, in order.
        /// </summary>
        public int[] Keys
        {
            get { return _items.Keys.ToArray(); }
        }

        public object GetItem(int key)
        {
            MqMailIntegration integration;
            return _items.TryGetValue(key, out integration) ? integration : null;
        }
    }

    /// <summary>
    /// One mailbox whose mail becomes records of its project. Each message seen is kept in
    /// IM_MailLoop under its UID with its state; LastProcessedEmailUID and TimeStamp move on to
    /// the newest message seen.
    /// </summary>
    public class MqMailIntegration
    {
        public const string TABLE = "tblMailIntegration";
        public const string LOOP_TABLE = "IM_MailLoop";

        public enum MailState
        {
            Unprocessed = 0,
            Processed = 1,
            Failed = 2
        }

        internal MqMailIntegration(VNProject project, DataRow row)
        {
            Project = project;
            ID = MqCenUtils.IfNullL(row["nID"]);
            Enabled = MqCenUtils.IfNullBoolean(row["fEnabled"]);
            Name = MqCenUtils.IfNull(row["tName"]);
            EMailAddress = MqCenUtils.IfNull(row["tEMailAddress"]);
            Hostname = MqCenUtils.IfNull(row["tHostname"]);
            Port = MqCenUtils.IfNullL(row["nPort"]);
            Mailbox = MqCenUtils.IfNull(row["tMailbox"]);
            Password = MqCenUtils.IfNull(row["tPassword"]);
            TimeStamp = MqCenUtils.IfNullDate(row["dTimeStamp"]);
            LastProcessedEmailUID = MqCenUtils.IfNull(row["tLastProcessedEmailUID"]);
            ConfigurationItemID = MqCenUtils.IfNullL(row["nConfigurationItemID"]);
        }

        public VNProject Project { get; }
        public int ID { get; }
        public bool Enabled { get; }
        public string Name { get; }
        public string EMailAddress { get; }
        public string Hostname { get; }
        public int Port { get; }
        /// <summary>
        /// The login name of the mailbox.
        /// </summary>
        public string Mailbox { get; }
        public string Password { get; }
        /// <summary>
        /// UTC time of the newest message seen.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
        public object LastProcessedEmailUID { get; private set; }
        /// <summary>
        /// The configuration item that holds the OAuth 2 token of the mailbox (0 for none).
        /// </summary>
        public int ConfigurationItemID { get; }
        public MailIntegrationParameters IntegrationParameters { get; set; }

        private VNDataStore Store
        {
            get { return Project.DataStore(VNDataStore.DataStoreType.Mail); }
        }

        /// <summary>
        /// Makes a record of the project from the mail. Its CreatedFromExtEntity is the
        /// integration's address and the Message-ID joined by ";;". With keepHistory the record
        /// is noted in IM_MailLoop.
        /// </summary>
        public bool ProcessMail(MqEMail email, bool enableTimestampLogic, bool keepHistory)
        {
            FieldValueCollection values = Project.FieldValuesToSave();
            values.Add(HDTicket.DtsFields.CreatedFromExtEntity, EMailAddress + ";;" + email.MessageIDHeader);
            values.Add(HDTicket.DtsFields.Subject, email.Subject);
            values.Add(HDTicket.DtsFields.Description, email.Body);
            values.Add(HDTicket.DtsFields.Requester_Email, email.From);
            values.Add(HDTicket.DtsFields.Date_Received, email.MessageDate);
            int recordID = Project.Records.Create(values);
            if (recordID > 0 && keepHistory)
            {
                Dictionary<string, object> history = new Dictionary<string, object>();
                history["nStatus"] = (int)MailState.Processed;
                history["tMessageID"] = email.MessageIDHeader;
                history["nRecordID"] = recordID;
                SaveLoop(email.UID, history);
            }
            return recordID > 0;
        }

        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate)
        {
            MarkRecentlySeen(uid, MailState.Processed, messageDate, utcDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate)
        {
            MarkRecentlySeen(uid, MailState.Failed, messageDate, utcDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            MarkRecentlySeen(uid, MailState.Failed, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// The UIDs in IM_MailLoop still marked unprocessed.
        /// </summary>
        public ArrayList GetUnprocessedEmails()
        {
            return new ArrayList(GetSeenEmails(MailState.Unprocessed));
        }

        /// <summary>
        /// The UIDs in IM_MailLoop, all or those in one state.
        /// </summary>
        public List<string> GetSeenEmails(MailState? state = null)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("tUID", LOOP_TABLE);
            st.AddEqualCondition("nIntegrationID", ID);
            if (state.HasValue)
                st.AddEqualCondition("nStatus", (int)state.Value);
            return Store.ExecuteQuery(st).Tables[0].Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNull(r[0])).ToList();
        }

        private void MarkRecentlySeen(string uid, MailState state, DateTime messageDate, DateTime utcDate)
        {
            Dictionary<string, object> loop = new Dictionary<string, object>();
            loop["nStatus"] = (int)state;
            if (messageDate != DateTime.MinValue)
                loop["dMessageDate"] = messageDate;
            if (utcDate != DateTime.MinValue)
                loop["dEmailUTCDate"] = utcDate;
            SaveLoop(uid, loop);

            long number;
            if (long.TryParse(uid, out number) && number > MqCenUtils.IfNullL(LastProcessedEmailUID))
                LastProcessedEmailUID = uid;
            if (utcDate > TimeStamp)
                TimeStamp = utcDate;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(TABLE);
            st.AddUpdateSet("tLastProcessedEmailUID", MqCenUtils.IfNull(LastProcessedEmailUID));
            if (TimeStamp != DateTime.MinValue)
                st.AddUpdateSet("dTimeStamp", TimeStamp);
            st.AddEqualCondition("nID", ID);
            Store.ExecuteNonQuery(st);
        }

        /// <summary>
        /// Writes the values to the IM_MailLoop row of the UID, adding the row when there is none.
        /// </summary>
        private void SaveLoop(string uid, Dictionary<string, object> values)
        {
            values["dProcessed"] = DateTime.Now;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(LOOP_TABLE);
            foreach (KeyValuePair<string, object> value in values)
                st.AddField(value.Key, value.Value);
            st.AddEqualCondition("nIntegrationID", ID);
            st.AddEqualCondition("tUID", uid);
            if (Store.ExecuteNonQuery(st) > 0)
                return;
            st = new SQLStatementBuilder();
            st.Start_Insert(LOOP_TABLE);
            st.AddInsertField("nIntegrationID", ID);
            st.AddInsertField("tUID", uid);
            foreach (KeyValuePair<string, object> value in values)
                st.AddField(value.Key, value.Value);
            Store.ExecuteNonQuery(st);
        }
    }
}
