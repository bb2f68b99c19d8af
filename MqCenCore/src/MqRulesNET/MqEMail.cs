using System;
using System.Collections.Generic;

using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// An incoming mail as the mail integration handles it.
    /// </summary>
    public class MqEMail
    {
        /// <summary>
        /// The IMAP UID, the POP3 UIDL or the Outlook item name.
        /// </summary>
        public string UID { get; set; } = "";
        public string MessageIDHeader { get; set; } = "";
        /// <summary>
        /// The sender's address.
        /// </summary>
        public string From { get; set; } = "";
        /// <summary>
        /// The To and Cc addresses, joined by ';'.
        /// </summary>
        public string Recipients { get; set; } = "";
        public string Subject { get; set; } = "";
        /// <summary>
        /// The plain-text body, or the HTML body when there is no plain text.
        /// </summary>
        public string Body { get; set; } = "";
        /// <summary>
        /// The Date header, in UTC.
        /// </summary>
        public DateTime MessageDate { get; set; }
        public DateTime EmailUTCDate { get; set; }

        /// <summary>
        /// Takes the message's fields; false when there is no message.
        /// </summary>
        public bool Load(Chilkat.Email email, VNProject project, bool fromImap, bool useTidy)
        {
            try
            {
                if (email == null)
                    return false;
                UID = fromImap ? email.GetImapUid().ToString() : email.Uidl;
                MessageIDHeader = email.GetHeaderField("Message-ID").Trim();
                From = email.FromAddress;
                List<string> recipients = new List<string>();
                for (int i = 0; i < email.NumTo; i++)
                    recipients.Add(email.GetToAddr(i));
                for (int i = 0; i < email.NumCC; i++)
                    recipients.Add(email.GetCcAddr(i));
                Recipients = String.Join(";", recipients);
                Subject = email.Subject;
                Body = email.GetPlainTextBody() ?? email.GetHtmlBody() ?? "";
                MessageDate = email.EmailDate;
                EmailUTCDate = email.EmailDate;
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public override string ToString()
        {
            return "UID: " + UID + ", Message-ID: " + MessageIDHeader + ", From: " + From + ", To: " + Recipients +
                ", Subject: " + Subject + ", Date: " + MessageDate.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
