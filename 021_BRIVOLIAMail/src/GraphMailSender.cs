/*
 * Sends a mail message as a given user through the Microsoft Graph sendMail call, mapping its
 * subject, body, recipient strings and attachments onto a Graph Message.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;

namespace _BRIVOLIA.Mail
{
    public class GraphMailSender : IGraphMailSender
    {
        private readonly GraphServiceClient _client;

        public GraphMailSender(GraphServiceClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Each address field is a comma-separated string turned into a recipient list, so a null
        /// or empty field gives an empty list, and Recipient fills the To line. IsBodyHtml decides
        /// whether the body goes as HTML or plain text.
        /// </summary>
        public Task SendAsync(string userName, SollavexMessage message, CancellationToken cancellationToken)
        {
            // The task is returned without awaiting, so failures surface at the caller's await.
            return _client.Users[userName].SendMail.PostAsync(new SendMailPostRequestBody
            {
                Message = new Message
                {
                    Attachments = PrepareAttachments(message),
                    Subject = message.Subject,
                    Body = new ItemBody
                    {
                        ContentType = message.IsBodyHtml ? BodyType.Html : BodyType.Text,
                        Content = message.Body
                    },
                    ReplyTo = message.ReplyTo.ToRecipientList(),
                    BccRecipients = message.BccRecipients.ToRecipientList(),
                    CcRecipients = message.CcRecipients.ToRecipientList(),
                    ToRecipients = message.Recipient.ToRecipientList()
                }
            }, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Reads each attachment fully into memory, takes Size from the byte count, and marks it
        /// inline when IsAttachment is false. A null attachment collection yields an empty list.
        /// </summary>
        private static List< Microsoft.Graph.Models.Attachment > PrepareAttachments(SollavexMessage message)
        {
            var resultAttachments = new List< Microsoft.Graph.Models.Attachment >();
            if ( message.Attachments is not null )
            {
                foreach ( var attachment in message.Attachments )
                {
                    byte[] contentBytes = attachment.GetBytes();
                    resultAttachments.Add( new FileAttachment
                    {
                        ContentBytes = contentBytes,
                        ContentType = attachment.ContentType,
                        LastModifiedDateTime = attachment.LastModifiedDateTime,
                        Size = contentBytes.Length,
                        ContentId = attachment.ContentId,
                        Name = attachment.Name,
                        IsInline = !attachment.IsAttachment
                    } );
                }
            }

            return resultAttachments;
        }
    }
}
