/*
 * Extension that builds a message from an XML mail template using
 * MailTemplateSender.PrepareMessage and sends it with no cancellation token, dropping the
 * substituted body returned by PrepareMessage.
 */
using System.Xml.Linq;

namespace _BRIVOLIA.Mail;

public static class MailSenderServiceExtensions
{
    public static Task SendMailAsync(
        this IMailSenderService mailSenderService,
        XDocument template,
        Func<string, string?> getParameter,
        string mailTo,
        IEnumerable<Attachment>? attachments = null,
        Func<string, bool>? needEncode = null)
    {
        var message = MailTemplateSender.PrepareMessage(template, getParameter, mailTo, out _, attachments, needEncode);
        return mailSenderService.SendMailAsync(message, CancellationToken.None);
    }
}
