/*
 * Sends HTML email over SMTP using connection settings from the application settings.
 * EmailCredential reads each value from settings on every access and decrypts the stored password
 * each time. SendEmailAsync builds its client and message from one credential object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;

namespace Paprika.Utils
{
    public class EmailCredential
    {
        public string SmtpServer { get { return Properties.Settings.Default.SmtpServer; } }
        public int SmtpPort { get { return Properties.Settings.Default.SmtpPort; } }
        public string Username { get { return Properties.Settings.Default.SmtpUsername; } }
        public string Password { get { return StringUtil.Decrypt(Properties.Settings.Default.SmtpPassword); } }
        public bool UseSsl { get { return Properties.Settings.Default.SmtpUseSsl; } }
        public string FromEmailAddress { get { return Properties.Settings.Default.FromEmailAddress; } }

        /// <summary>
        /// True only when server, username and password are not blank and the port is nonzero; the
        /// SSL flag and the from address are not checked.
        /// </summary>
        public bool CredentialsAreValid
        {
            get
            {
                return (string.IsNullOrWhiteSpace(SmtpServer) == false)
                    && (string.IsNullOrWhiteSpace(Username) == false)
                    && (string.IsNullOrWhiteSpace(Password) == false)
                    && (SmtpPort != 0);
            }
        }
    }

    public class EmailUtil
    {
        public async static Task SendEmailAsync(EmailCredential credential, string messageHtml, string subject, string[] recipients, MemoryStream attachmentStream = null, string attachName = null)
        {
            var smtp = new SmtpClient(credential.SmtpServer, credential.SmtpPort);
            smtp.Credentials = new NetworkCredential(credential.Username, credential.Password);
            smtp.EnableSsl = credential.UseSsl;

            var msg = new MailMessage();
            msg.IsBodyHtml = true;
            msg.Subject = subject;
            msg.Body = messageHtml;
            // A blank from address falls back to the username, which must then be in email address
            // form or MailAddress throws.
            var from = new MailAddress(string.IsNullOrWhiteSpace(credential.FromEmailAddress) ? credential.Username : credential.FromEmailAddress);
            msg.From = from;

            foreach (var r in recipients)
            {
                // Blank recipient entries are skipped and surrounding spaces are trimmed, so a
                // list split on commas followed by spaces still gives valid addresses.
                if (string.IsNullOrWhiteSpace(r) == false)
                {
                    msg.To.Add(new MailAddress(r.Trim()));
                }
            }

            if (attachmentStream != null)
            {
                // Every attachment is labelled as a zip archive, whatever attachName says.
                var attachment = new Attachment(attachmentStream, attachName, MediaTypeNames.Application.Zip);
                msg.Attachments.Add(attachment);
            }

            // The client is disposed to close its connection. The message is not, as that would
            // close the caller's attachment stream, which EmailDialog keeps for a retry.
            using (smtp)
            {
                await smtp.SendMailAsync(msg);
            }
        }
    }
}
