// Stands in for the Chilkat .NET mail components (Imap, MailMan, Email, MessageSet, StringArray,
// CkDateTime, Global), which no registry serves: only the members the program calls, doing the
// mail work on MailKit/MimeKit. The licence check stays in force: the unlock calls refuse, and
// only a test may set Global.TestLicence to have them accept; Imap and MailMan do no work until
// an unlock call has succeeded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Proxy;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    /// <summary>
    /// The process-wide unlock state: 0 locked, 1 trial, 2 unlocked by a purchased code.
    /// </summary>
    public class Global
    {
        private static int _status;
        private static bool _testLicence;

        /// <summary>
        /// Set only by tests: while true, unlock calls accept any code. Clearing it locks again.
        /// </summary>
        public static bool TestLicence
        {
            get { return _testLicence; }
            set { _testLicence = value; if (!value) _status = 0; }
        }

        public int UnlockStatus
        {
            get { return _status; }
        }

        public bool UnlockBundle(string unlockCode)
        {
            return Unlock();
        }

        internal static bool Unlock()
        {
            if (_testLicence)
                _status = 2;
            return _testLicence;
        }
    }

    /// <summary>
    /// A date as Chilkat hands it out.
    /// </summary>
    public class CkDateTime
    {
        private readonly DateTime _utc;

        internal CkDateTime(DateTime utc)
        {
            _utc = utc;
        }

        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _utc.ToLocalTime() : _utc;
        }
    }

    /// <summary>
    /// Message numbers or UIDs found by a search.
    /// </summary>
    public class MessageSet
    {
        private readonly List<uint> _ids;

        internal MessageSet(IEnumerable<uint> ids)
        {
            _ids = ids.ToList();
        }

        public int Count
        {
            get { return _ids.Count; }
        }

        public uint GetId(int index)
        {
            return _ids[index];
        }
    }

    public class StringArray
    {
        private readonly List<string> _items;

        internal StringArray(IEnumerable<string> items)
        {
            _items = items.ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public string GetString(int index)
        {
            return _items[index];
        }
    }

    /// <summary>
    /// One e-mail message.
    /// </summary>
    public class Email
    {
        internal readonly MimeMessage Message;
        private readonly BodyBuilder _body = new BodyBuilder();

        public Email()
        {
            Message = new MimeMessage();
        }

        internal Email(MimeMessage message, string uidl, uint imapUid)
        {
            Message = message;
            Uidl = uidl;
            _imapUid = imapUid;
        }

        private readonly uint _imapUid;

        public bool LastMethodSuccess { get; private set; } = true;

        /// <summary>
        /// The POP3 UIDL the message was fetched by; empty for other messages.
        /// </summary>
        public string Uidl { get; } = "";

        public uint GetImapUid()
        {
            return _imapUid;
        }

        public bool AddTo(string friendlyName, string emailAddress)
        {
            return AddAddress(Message.To, friendlyName, emailAddress);
        }

        public bool AddCC(string friendlyName, string emailAddress)
        {
            return AddAddress(Message.Cc, friendlyName, emailAddress);
        }

        public bool AddBcc(string friendlyName, string emailAddress)
        {
            return AddAddress(Message.Bcc, friendlyName, emailAddress);
        }

        private bool AddAddress(InternetAddressList list, string name, string address)
        {
            MailboxAddress mailbox;
            LastMethodSuccess = MailboxAddress.TryParse(address ?? "", out mailbox);
            if (LastMethodSuccess)
            {
                mailbox.Name = String.IsNullOrEmpty(name) ? null : name;
                list.Add(mailbox);
            }
            return LastMethodSuccess;
        }

        public string Subject
        {
            get { return Message.Subject ?? ""; }
            set { Message.Subject = value; }
        }

        /// <summary>
        /// The plain-text body, or the HTML body when there is no plain text.
        /// </summary>
        public string Body
        {
            get { return Message.TextBody ?? Message.HtmlBody ?? ""; }
            set { _body.TextBody = value; _body.HtmlBody = null; Message.Body = _body.ToMessageBody(); }
        }

        public bool SetHtmlBody(string html)
        {
            _body.HtmlBody = html;
            _body.TextBody = null;
            Message.Body = _body.ToMessageBody();
            return true;
        }

        public string GetPlainTextBody()
        {
            return Message.TextBody;
        }

        public string GetHtmlBody()
        {
            return Message.HtmlBody;
        }

        /// <summary>
        /// The sender as "Name &lt;address&gt;"; set from that form or a plain address.
        /// </summary>
        public string From
        {
            get { return Message.From.ToString(); }
            set { Message.From.Clear(); AddAddress(Message.From, null, value); }
        }

        public string FromAddress
        {
            get { return Message.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? ""; }
        }

        public string ReplyTo
        {
            get { return Message.ReplyTo.ToString(); }
            set { Message.ReplyTo.Clear(); if (!String.IsNullOrEmpty(value)) AddAddress(Message.ReplyTo, null, value); }
        }

        /// <summary>
        /// Asks the recipient for a read receipt to the sender.
        /// </summary>
        public bool ReturnReceipt
        {
            get { return Message.Headers.Contains(HeaderId.DispositionNotificationTo); }
            set
            {
                Message.Headers.Remove(HeaderId.DispositionNotificationTo);
                if (value)
                    Message.Headers.Add(HeaderId.DispositionNotificationTo, From);
            }
        }

        /// <summary>
        /// Attaches the file and gives its content type.
        /// </summary>
        public string AddFileAttachment(string path)
        {
            MimeEntity attachment = _body.Attachments.Add(path);
            Message.Body = _body.ToMessageBody();
            return attachment.ContentType.MimeType;
        }

        public int NumTo
        {
            get { return Message.To.Mailboxes.Count(); }
        }

        public string GetToAddr(int index)
        {
            return Message.To.Mailboxes.ElementAt(index).Address;
        }

        public int NumCC
        {
            get { return Message.Cc.Mailboxes.Count(); }
        }

        public string GetCcAddr(int index)
        {
            return Message.Cc.Mailboxes.ElementAt(index).Address;
        }

        public string GetHeaderField(string name)
        {
            return Message.Headers[name] ?? "";
        }

        /// <summary>
        /// The Date header in UTC.
        /// </summary>
        public DateTime EmailDate
        {
            get { return Message.Date.UtcDateTime; }
        }

        public CkDateTime GetDt()
        {
            LastMethodSuccess = Message.Headers.Contains(HeaderId.Date);
            return new CkDateTime(Message.Date.UtcDateTime);
        }
    }

    /// <summary>
    /// The members shared by the mail clients: errors, timeouts and the unlock call.
    /// </summary>
    public abstract class MailComponent
    {
        public bool LastMethodSuccess { get; protected set; }
        public string LastErrorText { get; protected set; } = "";

        /// <summary>
        /// Seconds.
        /// </summary>
        public int ConnectTimeout { get; set; } = 30;

        public bool UnlockComponent(string unlockCode)
        {
            return Global.Unlock();
        }

        /// <summary>
        /// Runs a call once unlocked, keeping its outcome in LastMethodSuccess and LastErrorText.
        /// </summary>
        protected T Run<T>(Func<T> call, T failed)
        {
            try
            {
                if (new Global().UnlockStatus == 0)
                    throw new InvalidOperationException("The component is not unlocked: UnlockComponent or UnlockBundle has not succeeded.");
                T result = call();
                LastMethodSuccess = true;
                LastErrorText = "";
                return result;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return failed;
            }
        }

        /// <summary>
        /// Chilkat does not check server certificates unless asked to.
        /// </summary>
        protected static T Prepare<T>(T client) where T : MailService
        {
            client.ServerCertificateValidationCallback = (s, c, h, e) => true;
            return client;
        }

        protected static SecureSocketOptions Security(bool ssl, bool startTls)
        {
            return ssl ? SecureSocketOptions.SslOnConnect : startTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
        }
    }

    /// <summary>
    /// An IMAP session on one mailbox.
    /// </summary>
    public class Imap : MailComponent
    {
        private readonly MemoryStream _log = new MemoryStream();
        private ImapClient _client;
        private IMailFolder _folder;

        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool Ssl { get; set; }
        public bool StartTls { get; set; }
        public int Port { get; set; } = 143;
        public bool AutoFix { get; set; } = true;
        public bool PeekMode { get; set; }
        public int ReadTimeout { get; set; } = 30;
        public string AuthMethod { get; set; } = "";
        public string HttpProxyAuthMethod { get; set; } = "";
        public string HttpProxyDomain { get; set; } = "";
        public string HttpProxyHostname { get; set; } = "";
        public int HttpProxyPort { get; set; }
        public string HttpProxyUsername { get; set; } = "";
        public string HttpProxyPassword { get; set; } = "";
        public string ConnectedToHost { get; private set; } = "";

        /// <summary>
        /// The commands and replies of the session, with the login secrets left out.
        /// </summary>
        public string SessionLog
        {
            get { return System.Text.Encoding.UTF8.GetString(_log.ToArray()); }
        }

        public bool Connect(string hostname)
        {
            return Run(() =>
            {
                Disconnect();
                _client = Prepare(KeepSessionLog ? new ImapClient(new ProtocolLogger(_log, true)) : new ImapClient());
                _client.Timeout = ConnectTimeout * 1000;
                if (!String.IsNullOrEmpty(HttpProxyHostname))
                    _client.ProxyClient = new HttpProxyClient(HttpProxyHostname, HttpProxyPort,
                        new NetworkCredential(HttpProxyUsername, HttpProxyPassword, HttpProxyDomain));
                _client.Connect(hostname, Port, Security(Ssl, StartTls));
                _client.Timeout = ReadTimeout * 1000;
                ConnectedToHost = hostname;
                return true;
            }, false);
        }

        /// <summary>
        /// With AuthMethod XOAUTH2 the second argument is the bearer token.
        /// </summary>
        public bool Login(string login, string password)
        {
            return Run(() =>
            {
                if (AuthMethod == "XOAUTH2")
                    _client.Authenticate(new SaslMechanismOAuth2(login, password));
                else
                    _client.Authenticate(login, password);
                return true;
            }, false);
        }

        public bool SelectMailbox(string mailbox)
        {
            return Run(() =>
            {
                _folder = String.Equals(mailbox, "Inbox", StringComparison.OrdinalIgnoreCase) ? _client.Inbox : _client.GetFolder(mailbox);
                _folder.Open(FolderAccess.ReadWrite);
                return true;
            }, false);
        }

        /// <summary>
        /// Runs one of the searches "UID a:b" (b may be *) or SINCE "dd-MMM-yyyy"; the result holds
        /// UIDs when bUid, else message numbers.
        /// </summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run(() =>
            {
                SearchQuery query;
                Match uids = Regex.Match(criteria, @"^UID (\d+):(\d+|\*)$");
                Match since = Regex.Match(criteria, "^SINCE \"(.+)\"$");
                if (uids.Success)
                    query = SearchQuery.Uids(new UniqueIdRange(new UniqueId(uint.Parse(uids.Groups[1].Value)),
                        uids.Groups[2].Value == "*" ? UniqueId.MaxValue : new UniqueId(uint.Parse(uids.Groups[2].Value))));
                else if (since.Success)
                    query = SearchQuery.DeliveredAfter(DateTime.ParseExact(since.Groups[1].Value, "dd-MMM-yyyy", CultureInfo.InvariantCulture));
                else
                    throw new NotSupportedException("Search criteria not supported: " + criteria);
                IList<UniqueId> found = _folder.Search(query);
                if (bUid)
                    return new MessageSet(found.Select(u => u.Id));
                IList<IMessageSummary> numbers = _folder.Fetch(found, MessageSummaryItems.UniqueId);
                return new MessageSet(numbers.Select(s => (uint)s.Index + 1));
            }, null);
        }

        /// <summary>
        /// Fetches the whole message; outside PeekMode it is then flagged \Seen.
        /// </summary>
        public Email FetchSingle(uint msgId, bool bUid)
        {
            return Run(() =>
            {
                UniqueId uid = ToUid(msgId, bUid);
                MimeMessage message = _folder.GetMessage(uid);
                if (!PeekMode)
                    _folder.AddFlags(uid, MessageFlags.Seen, true);
                return new Email(message, "", uid.Id);
            }, null);
        }

        public Email FetchSingleHeader(uint msgId, bool bUid)
        {
            return Run(() =>
            {
                UniqueId uid = ToUid(msgId, bUid);
                MimeMessage message = new MimeMessage();
                message.Headers.Clear();
                foreach (Header header in _folder.GetHeaders(uid))
                    message.Headers.Add(header);
                return new Email(message, "", uid.Id);
            }, null);
        }

        private UniqueId ToUid(uint msgId, bool bUid)
        {
            return bUid ? new UniqueId(msgId) : _folder.Fetch((int)msgId - 1, (int)msgId - 1, MessageSummaryItems.UniqueId)[0].UniqueId;
        }

        public bool Disconnect()
        {
            return Run(() =>
            {
                if (_client != null && _client.IsConnected)
                    _client.Disconnect(true);
                return true;
            }, false);
        }
    }

    /// <summary>
    /// Sends mail over SMTP (the connection stays open between sends) and reads mail over POP3.
    /// </summary>
    public class MailMan : MailComponent
    {
        private SmtpClient _smtp;
        private Pop3Client _pop;

        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public bool StartTLS { get; set; }
        public bool SmtpSsl { get; set; }
        public string OAuth2AccessToken { get; set; } = "";
        public string SmtpFailReason { get; private set; } = "";

        public string MailHost { get; set; } = "";
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; } = "";
        public string PopPassword { get; set; } = "";
        public bool PopSsl { get; set; }

        /// <summary>
        /// Sends the mail, connecting and logging in first when not connected; the server logs in
        /// only when it offers authentication.
        /// </summary>
        public bool SendEmail(Email email)
        {
            bool sent = Run(() =>
            {
                if (_smtp == null || !_smtp.IsConnected)
                {
                    _smtp = Prepare(new SmtpClient());
                    _smtp.Timeout = ConnectTimeout * 1000;
                    _smtp.Connect(SmtpHost, SmtpPort, Security(SmtpSsl, StartTLS));
                    if (_smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication) && !String.IsNullOrEmpty(SmtpUsername))
                    {
                        if (!String.IsNullOrEmpty(OAuth2AccessToken))
                            _smtp.Authenticate(new SaslMechanismOAuth2(SmtpUsername, OAuth2AccessToken));
                        else
                            _smtp.Authenticate(SmtpUsername, SmtpPassword);
                    }
                }
                _smtp.Send(email.Message);
                return true;
            }, false);
            SmtpFailReason = sent ? "Success" : LastErrorText;
            return sent;
        }

        public bool CloseSmtpConnection()
        {
            return Run(() =>
            {
                if (_smtp != null && _smtp.IsConnected)
                    _smtp.Disconnect(true);
                return true;
            }, false);
        }

        /// <summary>
        /// The UIDLs of the messages in the POP3 mailbox.
        /// </summary>
        public StringArray GetUidls()
        {
            return Run(() => new StringArray(Pop().GetMessageUids()), null);
        }

        /// <summary>
        /// The message of this UIDL, left on the server; null when it is not there.
        /// </summary>
        public Email FetchEmail(string uidl)
        {
            return Run(() =>
            {
                Pop3Client pop = Pop();
                int index = pop.GetMessageUids().IndexOf(uidl);
                if (index < 0)
                    throw new ArgumentException("No message with UIDL " + uidl);
                return new Email(pop.GetMessage(index), uidl, 0);
            }, null);
        }

        private Pop3Client Pop()
        {
            if (_pop == null || !_pop.IsConnected)
            {
                _pop = Prepare(new Pop3Client());
                _pop.Timeout = ConnectTimeout * 1000;
                _pop.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                _pop.Authenticate(PopUsername, PopPassword);
            }
            return _pop;
        }
    }
}
