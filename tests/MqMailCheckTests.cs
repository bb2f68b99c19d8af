/*
 * Tests the mail service end to end against IMAP, POP3 and SMTP servers on loopback, then checks
 * what lands in the mail project's tables. Each test seeds the integration settings and the
 * mailbox, sets Chilkat.Global.TestLicence, and runs one pass of IncomingMailMonitor or SendMail.
 * It then reads tblDts, tblMailIntegration, IM_MailLoop or tblMailQueue back. xUnit builds a new
 * instance for each test and disposes it afterwards, and both the constructor and Dispose empty
 * the same tables. So each test starts from empty tables with the licence switch off.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyneZo;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MqCenCore;
using MqMailCheck;
using MqRulesNET;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mail service against the mail servers .ci/run starts on loopback (see .ci/mail).
    /// </summary>
    public class MqMailCheckTests : IClassFixture<ProgramDatabases>, IDisposable
    {
        private const string HOST = "127.0.0.1";
        /// <summary>
        /// Opened with the trusted logon in the constructor; the project and mail data store below
        /// are taken from it, and Poll runs the monitor on this same session.
        /// </summary>
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        private readonly VNProject _project;
        private readonly VNDataStore _mail;

        public MqMailCheckTests(ProgramDatabases databases)
        {
            Assert.True(databases.Created);
            Assert.True(_session.OpenTrustedSession("MqService", "", "<TRUSTED_SESSION_KEY>"));
            _project = _session.Projects.Get(VNProject.ProjTemplate.HDTicket);
            _mail = _project.DataStore(VNDataStore.DataStoreType.Mail);
            // Clears the tables before the test starts, so rows another test left behind cannot
            // show up in Records, LastUid or QueueLength.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string table in new[] { "tblDts", "tblMailIntegration", "IM_MailLoop", "tblMailQueue", "tblMailIntegrationQueue" })
                _mail.ExecuteNonQuery("DELETE FROM " + table);
            // Tests set the licence switch to true, so turning it off here keeps the next test
            // from starting licensed.
            Chilkat.Global.TestLicence = false;
        }

        /// <summary>
        /// Inserts integration 1 for the loopback host. The port picks what the tests read: 143 and
        /// 993 for IMAP, 995 for POP3, 7830 for a folder of .eml files. The login is used as both
        /// address and mailbox. A dTimeStamp of 2000 lets a first run take the seeded mail unless a
        /// test moves it later.
        /// </summary>
        private void AddIntegration(int port, string login, string password, string lastUid = null)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Start_Insert("tblMailIntegration");
            st.AddInsertField("nID", 1);
            st.AddInsertField("fEnabled", true);
            st.AddInsertField("tEMailAddress", login);
            st.AddInsertField("tHostname", HOST);
            st.AddInsertField("nPort", port);
            st.AddInsertField("tMailbox", login);
            st.AddInsertField("tPassword", password);
            st.AddInsertField("dTimeStamp", new DateTime(2000, 1, 1));
            // Without a last UID the first run goes by dTimeStamp, as the first-run test shows.
            if (lastUid != null)
                st.AddInsertField("tLastProcessedEmailUID", lastUid);
            _mail.ExecuteNonQuery(st);
        }

        /// <summary>
        /// The Message-ID is id plus the example domain, which the importer records in angle
        /// brackets after the login and two semicolons. An empty from leaves the message with no
        /// sender, for the blank-sender test.
        /// </summary>
        private static MimeMessage Mail(string id, string from = "ann@example.org")
        {
            MimeMessage message = new MimeMessage();
            if (from != "")
                message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("desk@mail.test"));
            message.Subject = "Printer " + id;
            message.MessageId = id + "@example.org";
            message.Body = new TextPart("plain") { Text = "It jams, " + id };
            return message;
        }

        /// <summary>
        /// Empties the account's inbox, puts the messages in and gives their UIDs.
        /// </summary>
        private static uint[] Mailbox(string login, string password, params MimeMessage[] messages)
        {
            using (ImapClient client = new ImapClient())
            {
                client.ServerCertificateValidationCallback = (s, c, h, e) => true;
                client.Connect(HOST, 993, SecureSocketOptions.SslOnConnect);
                client.Authenticate(login, password);
                client.Inbox.Open(FolderAccess.ReadWrite);
                // Marks every message, by index, as deleted so the expunge below leaves only the
                // messages appended here; with no messages passed the inbox is just emptied.
                if (client.Inbox.Count > 0)
                    client.Inbox.AddFlags(Enumerable.Range(0, client.Inbox.Count).ToList(), MessageFlags.Deleted, true);
                client.Inbox.Expunge();
                // Append gives back the UID the server assigned; tests compare it with
                // tLastProcessedEmailUID or store it as the point to resume after.
                uint[] uids = messages.Select(m => client.Inbox.Append(m).Value.Id).ToArray();
                client.Disconnect(true);
                return uids;
            }
        }

        private string[] Records()
        {
            // Each row reads "login;;<message-id>"; ordering by nID keeps the records in the order
            // they were imported.
            return _mail.ExecuteQuery("SELECT CreatedFromExtEntity FROM tblDts ORDER BY nID").Tables[0].Rows
                .Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        /// <summary>
        /// Runs one poll of the test's project on the test's own session, skipping the session
        /// setup that Start does for the service.
        /// </summary>
        private void Poll(bool licence = true)
        {
            Chilkat.Global.TestLicence = licence;
            new IncomingMailMonitor().ProcessIntegrationsForProject(_project, _session, new MailIntegrationParameters());
        }

        /// <summary>
        /// Runs the full service pass over port 143; after both messages become records, the stored
        /// last UID is the second message's UID.
        /// </summary>
        [Fact]
        public void Imap_NewMailBecomesRecords_AndTheLastUidIsKept()
        {
            uint[] uids = Mailbox("imap@mail.test", "imap-test", Mail("a1"), Mail("a2"));
            AddIntegration(143, "imap@mail.test", "imap-test");
            Chilkat.Global.TestLicence = true;

            // The service's pass: its own session from the logon file, a task per mail project,
            // each done before the pass closes that session.
            new IncomingMailMonitor().Start();

            Assert.Equal(new[] { "imap@mail.test;;<a1@example.org>", "imap@mail.test;;<a2@example.org>" }, Records());
            Assert.Equal(uids[1].ToString(), LastUid());
        }

        private string LastUid()
        {
            return _mail.ExecuteQuery("SELECT tLastProcessedEmailUID FROM tblMailIntegration").Tables[0].Rows[0][0].ToString();
        }

        /// <summary>
        /// The last UID is set to the first message's UID, so only the two later messages are
        /// taken, and none at all while the licence is off.
        /// </summary>
        [Fact]
        public void Imap_StartsAfterTheLastUid_OnlyBehindTheLicence()
        {
            uint[] uids = Mailbox("imap@mail.test", "imap-test", Mail("b1"), Mail("b2"), Mail("b3"));
            AddIntegration(993, "imap@mail.test", "imap-test", uids[0].ToString());
            Poll(false);
            Assert.Empty(Records());
            Poll();
            Assert.Equal(new[] { "imap@mail.test;;<b2@example.org>", "imap@mail.test;;<b3@example.org>" }, Records());
        }

        /// <summary>
        /// The message is dated 2020 and the integration's timestamp is moved to 2021, so a first
        /// run with no UID takes nothing older than the timestamp.
        /// </summary>
        [Fact]
        public void Imap_FirstRun_NoMailSinceTheTimestamp_TakesNoOldMail()
        {
            MimeMessage old = Mail("o1");
            old.Date = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
            Mailbox("imap@mail.test", "imap-test", old);
            AddIntegration(993, "imap@mail.test", "imap-test");
            _mail.ExecuteNonQuery("UPDATE tblMailIntegration SET dTimeStamp = '2021-01-01'");
            Poll();
            Assert.Empty(Records());
        }

        /// <summary>
        /// Two licensed polls still give two records, so a POP3 message already imported is not
        /// imported again.
        /// </summary>
        [Fact]
        public void Pop3_NewMailBecomesRecords_OnceEach_OnlyBehindTheLicence()
        {
            Mailbox("pop@mail.test", "pop-test", Mail("p1"), Mail("p2"));
            AddIntegration(995, "pop@mail.test", "pop-test");
            Poll(false);
            Assert.Empty(Records());
            Poll();
            Poll();
            Assert.Equal(new[] { "pop@mail.test;;<p1@example.org>", "pop@mail.test;;<p2@example.org>" }, Records());
        }

        /// <summary>
        /// The login here is a folder path, and the record carries that path where an address would
        /// be. This pass runs with the licence off and still imports.
        /// </summary>
        [Fact]
        public void Mapi_OutlookItemsBecomeRecords()
        {
            string folder = Path.Combine(Path.GetTempPath(), "outlook-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Mail("m1").WriteTo(Path.Combine(folder, "item1.eml"));
            AddIntegration(7830, folder, "");
            Poll(false);
            // The folder is removed before the check; the record is already stored in tblDts by
            // then.
            Directory.Delete(folder, true);
            Assert.Equal(new[] { folder + ";;<m1@example.org>" }, Records());
        }

        /// <summary>
        /// The second d1 repeats a Message-ID and d2 has no sender, so one record is made and both
        /// other messages are logged in IM_MailLoop with nStatus 2.
        /// </summary>
        [Fact]
        public void DuplicateMessageId_AndBlankSender_AreSkipped()
        {
            Mailbox("imap@mail.test", "imap-test", Mail("d1"), Mail("d1"), Mail("d2", ""));
            AddIntegration(993, "imap@mail.test", "imap-test");
            Poll();
            Assert.Equal(new[] { "imap@mail.test;;<d1@example.org>" }, Records());
            // 2L because Assert.Equal compares the boxed count with Equals, so the query has to
            // return a 64-bit integer.
            Assert.Equal(2L, _mail.ExecuteQuery("SELECT COUNT(*) FROM IM_MailLoop WHERE nStatus = 2").Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// Writes the SMTP host, port and user name into record 1 of the global settings project's
        /// tblDts; each send test calls it before SendMail runs.
        /// </summary>
        private void Smtp(int port)
        {
            _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Global).Project.DataStore().ExecuteNonQuery(
                "UPDATE tblDts SET SMTPHost = '" + HOST + "', SMTPPort = '" + port + "', SMTPUsername = 'out@mail.test' WHERE nID = 1");
        }

        /// <summary>
        /// Queues one mail: row 7 of tblMailIntegrationQueue, and a tblMailQueue row whose
        /// nMessageID 7 links back to it, so a successful send can set bSent on row 7.
        /// </summary>
        private void Queue()
        {
            _mail.ExecuteNonQuery("INSERT INTO tblMailIntegrationQueue (nId, tSubject) VALUES (7, 'Ticket 1')");
            _mail.ExecuteNonQuery("INSERT INTO tblMailQueue (nID, nMessageID, tRecipients, tFrom, tSubject, tBodyText, tAttachments) " +
                "VALUES (1, 7, 'Desk <out@mail.test>;', '', 'Ticket 1 is open', 'We are on it', '')");
        }

        private int QueueLength()
        {
            return Convert.ToInt32(_mail.ExecuteQuery("SELECT COUNT(*) FROM tblMailQueue").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void SendQueue_SendsOnlyBehindTheLicence()
        {
            // Empties the receiving inbox, so the first message Received finds is the one this
            // test sends.
            Mailbox("out@mail.test", "out-test");
            Smtp(2525);
            Queue();
            // Without the licence the pass sends nothing and the row stays queued.
            new SendMail(_session).SendAllProjects();
            Assert.Equal(1, QueueLength());

            Chilkat.Global.TestLicence = true;
            new SendMail(_session).SendAllProjects();
            Assert.Equal(0, QueueLength());
            Assert.True(Convert.ToBoolean(_mail.ExecuteQuery("SELECT bSent FROM tblMailIntegrationQueue WHERE nId = 7").Tables[0].Rows[0][0]));
            MimeMessage sent = null;
            // Delivery is not immediate; this polls the inbox up to 50 times at 200 ms, about 10
            // seconds, and leaves sent null if nothing arrives.
            for (int i = 0; i < 50 && sent == null; i++)
            {
                Thread.Sleep(200);
                sent = Received("out@mail.test", "out-test");
            }
            Assert.Equal("Ticket 1 is open", sent?.Subject);
            Assert.Equal("out@mail.test", sent.From.Mailboxes.Single().Address);
        }

        /// <summary>
        /// Opens the inbox read-only and returns its first message, or null while it is still
        /// empty.
        /// </summary>
        private static MimeMessage Received(string login, string password)
        {
            using (ImapClient client = new ImapClient())
            {
                client.ServerCertificateValidationCallback = (s, c, h, e) => true;
                client.Connect(HOST, 993, SecureSocketOptions.SslOnConnect);
                client.Authenticate(login, password);
                client.Inbox.Open(FolderAccess.ReadOnly);
                return client.Inbox.Count > 0 ? client.Inbox.GetMessage(0) : null;
            }
        }

        /// <summary>
        /// Calls the service's non-public OnStart by reflection, with a null argument array. The
        /// timers and the session are static fields, so they are read with a null target. Both
        /// timers are stopped at once so they cannot fire during later tests. A non-zero user ID
        /// shows that the session OnStart opened is still open.
        /// </summary>
        [Fact]
        public void Service_KeepsItsSessionOpen_ForTheSendTimer()
        {
            Type service = typeof(MqMailCheck.MqMailCheck);
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            service.GetMethod("OnStart", hidden).Invoke(Activator.CreateInstance(service), new object[] { null });
            FieldInfo field(string name) => service.GetField(name, hidden);
            ((System.Timers.Timer)field("_timerSend").GetValue(null)).Stop();
            ((System.Timers.Timer)field("_timer").GetValue(null)).Stop();
            Assert.NotEqual(0, ((MqCensusSessionCore)field("_session").GetValue(null)).GetUserID());
        }

        /// <summary>
        /// Port 2 makes the first send fail, so the mail stays queued with nRetries 1. The next
        /// pass, on port 2525, sends it and empties the queue.
        /// </summary>
        [Fact]
        public void FailedSend_StaysQueued_AndIsRetried()
        {
            Chilkat.Global.TestLicence = true;
            Smtp(2);
            Queue();
            new SendMail(_session).SendAllProjects();
            Assert.Equal(1, QueueLength());
            Assert.Equal(1, Convert.ToInt32(_mail.ExecuteQuery("SELECT nRetries FROM tblMailQueue").Tables[0].Rows[0][0]));

            Smtp(2525);
            new SendMail(_session).SendAllProjects();
            Assert.Equal(0, QueueLength());
        }
    }
}
