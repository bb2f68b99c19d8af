/*
 * Runs one POP3 pass for a mailbox. A Chilkat MailMan from ChilkatHelper is given to
 * MqMessageReader to collect message UIDs, and the helper then fetches those messages as MqEMail
 * objects. The list goes to MailboxProcessor.ProcessEmails with timestamp logic and history both
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Chilkat;
using MqUtilsNET;
using MqCenCore;
using MqRulesNET;

namespace MqMailCheck 
{
    class POPClient
    {
        MailIntegrationParameters _integrParams;
        MqMailIntegration _integration;
        MqCensusSessionCore _session;

        public POPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
           
            _session = _integration.Project.Session;
        }     

        /// <summary>
        /// Any exception from connecting, listing or fetching is logged, and the pass ends without
        /// processing anything.
        /// </summary>
        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                MqPop.MqMessageReader reader = new MqPop.MqMessageReader();
                ChilkatHelper ch = new ChilkatHelper(_integration);
                Chilkat.MailMan pop3 = ch.InitializeChilkatManager();
                List<string> uids = reader.GetMessages(pop3, _integration, _integration.Project, _integration.Project.Session);
                List<MqEMail> mqEMails = ch.GetEmailsFromUIDs(uids, false, true, null, _integrParams); // Do not delete the email from the server - we will do this at a later stage

                // A null list means no email is processed in this pass.
                if (mqEMails != null)
                    mailboxProcessor.ProcessEmails(mqEMails, true, true); // Keep history of each execution in the database.
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
