/*
 * Sends the updater's mails through the phone system's mail service (021), attaching the given files
 * that exist.
 */
using _BRIVOLIA.Mail;
using Microsoft.Extensions.Logging;

namespace ProductUpdater.Services;

/// <summary>
/// Wraps the phone system's mail service so that failures become a false result instead of an
/// exception.
/// </summary>
public class MailSender : IMailSender
{
    private readonly IMailSenderService _mailSenderService;
    private readonly ILogger<MailSender> _log;

    public MailSender(IMailSenderService mailSenderService, ILogger<MailSender> log)
    {
        _mailSenderService = mailSenderService;
        _log = log;
    }

    public async Task<bool> SendMailAsync(string subject, string body, string mailTo, string[]? mailAttachmentFiles = null)
    {
        try
        {
            // Attachment paths that do not exist are dropped silently, and a null array sends no
            // attachments. Example: ["a.log", "missing.log"] attaches only a.log if that file
            // exists.
            await _mailSenderService.SendMailAsync(new SollavexMessage
            {
                Subject = subject,
                Body = body,
                Recipient = mailTo,
                Attachments = (mailAttachmentFiles ?? []).Where(File.Exists).Select(f => new Attachment(f)).ToArray(),
            }).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Every exception is logged with its recipient and turned into false, so callers must
            // check the result.
            _log.LogError(ex, "Sending mail to {MailTo} failed", mailTo);
            return false;
        }
    }
}
