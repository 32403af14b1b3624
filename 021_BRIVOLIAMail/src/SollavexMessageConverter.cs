/*
 * Builds a MimeKit message from an SollavexMessage and owns both that message and the attachment
 * streams it opened. Both stay alive until the SMTP send ends and are released on Dispose. Convert
 * may be called again, because it first disposes whatever the previous call made.
 */
using MimeKit;

namespace _BRIVOLIA.Mail;

internal sealed class SollavexMessageConverter : IDisposable
{
    public MimeMessage? Email { get; set; }
    public DisposableList? Disposables { get; set; }

    public void Dispose()
    {
        Email?.Dispose();
        Disposables?.Dispose();
    }

    public void Convert( SollavexMessage message, string address )
    {
        Email?.Dispose();
        Email = new MimeMessage();
        Disposables?.Dispose();
        Disposables = new();
        // Trims spaces and surrounding quotes, then escapes inner quotes: a name given as "Ann"
        // becomes Ann, and Ann "B" Lee becomes Ann \"B\" Lee.
        var displayName = message.DisplayName?.Trim().Trim('"').Trim().Replace( "\"", "\\\"" ) ?? "";
        Email.From.Add( new MailboxAddress( displayName, address ) );

        FillTo( message.Recipient, Email.To );
        FillTo( message.CcRecipients, Email.Cc );
        FillTo( message.BccRecipients, Email.Bcc );
        FillTo( message.ReplyTo, Email.ReplyTo );

        Email.Subject = message.Subject;

        var bodyContent = message.Body!;

        MimeEntity? body = null;
        Multipart? multipart = null;
        try
        {
            if( message.IsBodyHtml )
            {
                body = new TextPart( "html" ) { Text = bodyContent };
            }
            else
            {
                body = new TextPart( "plain" ) { Text = bodyContent, ContentTransferEncoding = ContentEncoding.EightBit };
            }

            var attachments = message.Attachments ?? Array.Empty<Attachment>();
            if( attachments.Length > 0 )
            {
                // With attachments, the text part becomes the first part of a multipart/mixed
                // container; without them, the text part is the whole body.
                multipart = new( "mixed" ) { body };
                body = multipart;
                foreach( var attachment in attachments )
                {
                    var stream = attachment.GetStream();
                    // Streams stay open until the converter is disposed, since MimeContent reads
                    // them only when the message is written.
                    Disposables.Add( stream );
                    multipart.Add(
                        new MimePart( attachment.ContentType )
                        {
                            Content = new MimeContent( stream ),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = attachment.Name,
                            IsAttachment = attachment.IsAttachment,
                            ContentId = attachment.ContentId
                        } );
                }
            }
        }
        catch
        {
            // Disposes the outermost entity built so far and rethrows; Email.Body is set only once
            // every part has been built.
            if( multipart != null )
            {
                multipart.Dispose();
            }
            else
            {
                body?.Dispose();
            }

            throw;
        }

        Email.Body = body;
    }

    private static void FillTo( string? emails, InternetAddressList to )
    {
        if( emails is null )
        {
            return;
        }

        foreach( var email in emails.GetEmailAddresses() )
        {
            // Each address doubles as its own display name.
            to.Add( new MailboxAddress( email, email ) );
        }
    }
}
