/*
 * Sends the mails of the e-mail steps: either through the phone system's mail service (its server
 * settings) or straight to an SMTP server the flow names (server, port, TLS, credentials, sender).
 * Attachments are files named by an expression or open streams (a call's recording); a file that is
 * missing fails the send unless missing attachments are to be ignored, in which case it is left out.
 */
using _BRIVOLIA.Mail;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CallFlow.CFD
{
    public static class EMailSenderHelper
    {
        /// <summary>Sends through the phone system's mail service, with its server settings.</summary>
        public static async Task SendMail(IMailSenderService mailSenderService, LogFormatter logFormatter, string to, string cc, string bcc,
            string subject, string body, bool isBodyHtml, bool ignoreMissingAttachments, List<MailAttachment> attachments)
        {
            // Attachments are filtered before the service is called, so a missing file throws
            // before any mail is handed over.
            logFormatter.Trace("Sending email through the server settings - To='" + to + "' - CC='" + cc + "' - BCC='" + bcc + "' - Subject='" + subject + "'");
            // Stream attachments carry their content type; file attachments pass only the path and
            // name.
            var message = new SollavexMessage
            {
                Recipient = to,
                CcRecipients = cc,
                BccRecipients = bcc,
                Subject = subject,
                Body = body,
                IsBodyHtml = isBodyHtml,
                Attachments = GetAttachments(logFormatter, ignoreMissingAttachments, attachments)
                    .Select(a => a.Stream != null ? new Attachment(a.Stream, a.Name, a.ContentType) : new Attachment(a.File, a.Name))
                    .ToArray()
            };
            await mailSenderService.SendMailAsync(message);
            logFormatter.Trace("Email sent - To='" + to + "'");
        }

        /// <summary>Sends to the SMTP server the flow names; port -1 is the SMTP port 25.</summary>
        public static async Task SendMail(LogFormatter logFormatter, string server, int port, bool enableSSL, string userName, string password,
            string from, string to, string cc, string bcc, string subject, string body, bool isBodyHtml, MessagePriority priority,
            bool ignoreMissingAttachments, List<MailAttachment> attachments)
        {
            // The password is not written to the log.
            logFormatter.Trace("Sending email through Server='" + server + "' - Port='" + port + "' - From='" + from + "' - To='" + to + "' - Subject='" + subject + "'");
            // A null subject becomes an empty one.
            var message = new MimeMessage { Subject = subject ?? string.Empty, Priority = priority };
            // MailboxAddress.Parse throws on an empty or malformed sender, before any connection
            // is opened.
            message.From.Add(MailboxAddress.Parse(from));
            AddAddresses(message.To, to);
            AddAddresses(message.Cc, cc);
            AddAddresses(message.Bcc, bcc);

            var builder = new BodyBuilder();
            // Only one body part is set, so the message is either HTML or plain text, never both.
            if (isBodyHtml)
            {
                builder.HtmlBody = body;
            }
            else
            {
                builder.TextBody = body;
            }
            foreach (var attachment in GetAttachments(logFormatter, ignoreMissingAttachments, attachments))
            {
                if (attachment.Stream != null)
                {
                    // A seekable stream is rewound because it may already have been read. A
                    // non-seekable stream is read from wherever it currently stands.
                    if (attachment.Stream.CanSeek)
                    {
                        attachment.Stream.Position = 0;
                    }
                    // The content type string is parsed by MimeKit and throws if it is malformed.
                    await builder.Attachments.AddAsync(attachment.Name, attachment.Stream, ContentType.Parse(attachment.ContentType));
                }
                else
                {
                    // The attachment's file name comes from the path, not from attachment.Name.
                    await builder.Attachments.AddAsync(attachment.File);
                }
            }
            message.Body = builder.ToMessageBody();

            // The using declaration disposes the client at the end of the method, including when a
            // later step throws.
            using var client = new SmtpClient();
            // For example, port -1 connects to 25, while 587 is kept. Auto lets MailKit pick TLS
            // for the port and server, and None sends unencrypted.
            await client.ConnectAsync(server, port == -1 ? 25 : port, enableSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None);
            // Authentication happens only when a user name is given; a null password is sent as
            // empty.
            if (!string.IsNullOrEmpty(userName))
            {
                await client.AuthenticateAsync(userName, password ?? string.Empty);
            }
            await client.SendAsync(message);
            // The true argument makes MailKit send QUIT before closing the connection.
            await client.DisconnectAsync(true);
            logFormatter.Trace("Email sent - To='" + to + "'");
        }

        private static void AddAddresses(InternetAddressList list, string addresses)
        {
            foreach (var address in (addresses ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                list.Add(MailboxAddress.Parse(address));
            }
        }

        /// <summary>
        /// Stream attachments are never checked against the disk. A null list is treated as empty,
        /// and the attachments kept are returned in their original order.
        /// </summary>
        private static List<MailAttachment> GetAttachments(LogFormatter logFormatter, bool ignoreMissingAttachments, List<MailAttachment> attachments)
        {
            var result = new List<MailAttachment>();
            foreach (var attachment in attachments ?? new List<MailAttachment>())
            {
                // File.Exists is false for a null or empty path too, so a file attachment with no
                // path counts as missing.
                if (attachment.Stream == null && !File.Exists(attachment.File))
                {
                    if (!ignoreMissingAttachments)
                    {
                        throw new FileNotFoundException("Attachment '" + attachment.Name + "' could not be found.", attachment.File);
                    }
                    // The send then goes on without this file; only a warning records that it was
                    // left out.
                    logFormatter.Warn("Attachment '" + attachment.Name + "' not found, left out: '" + attachment.File + "'");
                    continue;
                }
                result.Add(attachment);
            }
            return result;
        }
    }
}
