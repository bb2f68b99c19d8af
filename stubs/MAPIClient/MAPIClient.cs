// Stands in for the Outlook MAPI client (Outlook's COM interop, Windows only): the Outlook
// mailbox of an integration is a folder of .eml messages, named by the integration's Mailbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MimeKit;
using MqRulesNET;
using MqUtilsNET;

namespace VNMSOffice
{
    /// <summary>
    /// Reads the mail of an Outlook mailbox.
    /// </summary>
    public class MAPIClient
    {
        private readonly MqMailIntegration _integration;
        private readonly MailIntegrationParameters _integrParams;

        public MAPIClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
        }

        /// <summary>
        /// The messages not yet seen, oldest first, at most BundleSize; each one's UID is its
        /// item (file) name.
        /// </summary>
        public List<MqEMail> ProcessIncomingEmails()
        {
            List<MqEMail> emails = new List<MqEMail>();
            try
            {
                HashSet<string> seen = new HashSet<string>(_integration.GetSeenEmails());
                IEnumerable<string> items = Directory.GetFiles(_integration.Mailbox, "*.eml").OrderBy(File.GetLastWriteTimeUtc)
                    .Where(f => !seen.Contains(Path.GetFileNameWithoutExtension(f))).Take(_integrParams.BundleSize);
                foreach (string item in items)
                {
                    MqEMail email = new MqEMail();
                    if (email.Load(new Chilkat.Email(MimeMessage.Load(item), Path.GetFileNameWithoutExtension(item), 0), _integration.Project, false, _integrParams.UseTidyDLL))
                        emails.Add(email);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return emails;
        }
    }
}
