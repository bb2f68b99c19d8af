/*
 * Wraps a System.Net.Mail MailMessage in VNEmail so callers set subject, body, sender and
 * recipients, and VNSmtpSender sends it with the host, port, SSL and login settings through a new
 * SmtpClient each call.
 */
using System;
using System.Net;
using System.Net.Mail;

using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A mail to send with VNSmtpSender.
    /// </summary>
    public class VNEmail
    {
        internal readonly MailMessage Message = new MailMessage();

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public string Body
        {
            get { return Message.Body; }
            set { Message.Body = value; }
        }

        public void AddTo(string name, string address)
        {
            // MailAddress takes the address first and the display name second; a malformed address
            // throws here, before any send.
            Message.To.Add(new MailAddress(address, name));
        }

        public void SetFrom(string name, string address)
        {
            Message.From = new MailAddress(address, name);
        }
    }

    /// <summary>
    /// Sends mail through .NET's SMTP client.
    /// </summary>
    public class VNSmtpSender
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableSsl { get; set; }

        /// <summary>
        /// False when the server did not take the mail.
        /// </summary>
        public bool Send(VNEmail email)
        {
            try
            {
                // The client is created and disposed for each mail, so no connection is kept
                // between sends.
                using (SmtpClient client = new SmtpClient(Host, Port))
                {
                    client.EnableSsl = EnableSsl;
                    // With no user name, no credentials are set.
                    if (!String.IsNullOrEmpty(Username))
                        client.Credentials = new NetworkCredential(Username, Password, LoginDomain);
                    client.Send(email.Message);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether connecting, logging in or being refused, is logged and
                // returned as false, not thrown.
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
