using System;
using System.Collections.Generic;

using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqPop
{
    /// <summary>
    /// Lists the new messages of a POP3 mailbox.
    /// </summary>
    public class MqMessageReader
    {
        public const int POP3_SSL_PORT = 995;

        /// <summary>
        /// Sets the mail manager up for the integration's POP3 mailbox (TLS on port 995) and gives
        /// the UIDLs of the messages not yet seen, at most BundleSize of them.
        /// </summary>
        public List<string> GetMessages(Chilkat.MailMan pop3, MqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            List<string> uidls = new List<string>();
            pop3.MailHost = integration.Hostname;
            pop3.MailPort = integration.Port;
            pop3.PopUsername = integration.Mailbox;
            pop3.PopPassword = integration.Password;
            pop3.PopSsl = integration.Port == POP3_SSL_PORT;

            Chilkat.StringArray all = pop3.GetUidls();
            if (all == null)
            {
                MqEventLog.LogError("MqMessageReader.GetMessages, " + integration.Mailbox + ": " + pop3.LastErrorText);
                return uidls;
            }
            HashSet<string> seen = new HashSet<string>(integration.GetSeenEmails());
            int bundle = integration.IntegrationParameters != null ? integration.IntegrationParameters.BundleSize : int.MaxValue;
            for (int i = 0; i < all.Count && uidls.Count < bundle; i++)
            {
                if (!seen.Contains(all.GetString(i)))
                    uidls.Add(all.GetString(i));
            }
            MqEventLog.LogInformation("MqMessageReader.GetMessages, " + uidls.Count + " new of " + all.Count + " in " + integration.Mailbox);
            return uidls;
        }
    }
}
