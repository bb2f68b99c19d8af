using System;
using System.Collections.Generic;
using System.Data;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A mail waiting to be sent: a row of tblMailQueue. MessageID names the row of
    /// tblMailIntegrationQueue the mail came from (0 for none).
    /// </summary>
    public class MqBaseMail
    {
        public int ID { get; set; }
        public int MessageID { get; set; }
        public string Recipients { get; set; }
        public string From { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
        public bool HTMLBody { get; set; }
        public string Attachments { get; set; }
        public string ReplyTo { get; set; }
        public bool RequireReceipt { get; set; }
        public int Retries { get; set; }
    }

    /// <summary>
    /// A project's outgoing mail, tblMailQueue of its mail data store.
    /// </summary>
    public class OutgoingMailQueue
    {
        public const string TABLE = "tblMailQueue";

        private readonly VNDataStore _store;

        public OutgoingMailQueue(VNProject project)
        {
            _store = project.DataStore(VNDataStore.DataStoreType.Mail);
        }

        /// <summary>
        /// The mails in the order they were queued.
        /// </summary>
        public List<MqBaseMail> GetAll()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(TABLE);
            st.Sort("nID");
            List<MqBaseMail> mails = new List<MqBaseMail>();
            foreach (DataRow row in _store.ExecuteQuery(st).Tables[0].Rows)
            {
                mails.Add(new MqBaseMail
                {
                    ID = MqCenUtils.IfNullL(row["nID"]),
                    MessageID = MqCenUtils.IfNullL(row["nMessageID"]),
                    Recipients = MqCenUtils.IfNull(row["tRecipients"]),
                    From = MqCenUtils.IfNull(row["tFrom"]),
                    CC = MqCenUtils.IfNull(row["tCC"]),
                    BCC = MqCenUtils.IfNull(row["tBCC"]),
                    Subject = MqCenUtils.IfNull(row["tSubject"]),
                    BodyText = MqCenUtils.IfNull(row["tBodyText"]),
                    HTMLBody = MqCenUtils.IfNullBoolean(row["fHTMLBody"]),
                    Attachments = MqCenUtils.IfNull(row["tAttachments"]),
                    ReplyTo = MqCenUtils.IfNull(row["tReplyTo"]),
                    RequireReceipt = MqCenUtils.IfNullBoolean(row["fRequireReceipt"]),
                    Retries = MqCenUtils.IfNullL(row["nRetries"])
                });
            }
            return mails;
        }

        public void Delete(int id)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete(TABLE);
            st.AddEqualCondition("nID", id);
            _store.ExecuteNonQuery(st);
        }

        /// <summary>
        /// Counts a failed try of the mail, which stays queued.
        /// </summary>
        public void UpdateRetry(MqBaseMail mail)
        {
            mail.Retries++;
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Update(TABLE);
            st.AddUpdateSet("nRetries", mail.Retries);
            st.AddUpdateSet("dLastTry", DateTime.Now);
            st.AddEqualCondition("nID", mail.ID);
            _store.ExecuteNonQuery(st);
        }
    }

    /// <summary>
    /// Upkeep of a project's data.
    /// </summary>
    public static class ProjectSetup
    {
        /// <summary>
        /// Tries after which a queued mail is given up.
        /// </summary>
        public const int MAIL_MAX_RETRIES = 10;

        /// <summary>
        /// Drops the queued mails that failed MAIL_MAX_RETRIES times.
        /// </summary>
        public static void Maintenance_MailQueue(VNProject project)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Delete(OutgoingMailQueue.TABLE);
            st.AddGTCondition("nRetries", MAIL_MAX_RETRIES - 1);
            int dropped = project.DataStore(VNDataStore.DataStoreType.Mail).ExecuteNonQuery(st);
            if (dropped > 0)
                MqEventLog.LogWarning("Maintenance_MailQueue, " + dropped + " mail(s) of " + project.Name + " given up after " + MAIL_MAX_RETRIES + " tries");
        }
    }

    /// <summary>
    /// Tells the user interface that a mail of the mail integration queue went out.
    /// </summary>
    public class MqMailUpdate
    {
        /// <summary>
        /// Raised with the tblMailIntegrationQueue ID of each mail sent.
        /// </summary>
        public static event Action<int> EMailSent;

        public void UpdateEMail(int messageId)
        {
            MqEventLog.LogInformation("MqMailUpdate, mail " + messageId + " sent");
            EMailSent?.Invoke(messageId);
        }
    }
}
