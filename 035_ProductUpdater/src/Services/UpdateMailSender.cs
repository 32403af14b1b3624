/*
 * Reports the outcome of a product upgrade by recording a phone system log event and emailing the
 * administrator. SendUpdateResult picks the success or failure template, fills in its subject and
 * body, appends the SIP domain to the subject and sends the mail to the PBX error address. Hosted
 * systems still get the log event but no mail. Any exception is logged and swallowed, so callers
 * never see a failure here.
 */
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Mail;
using static SOLLAVEX.Configuration.PhoneSystem;


namespace ProductUpdater.Services;

public class UpdateMailSender
{
	private readonly ILogger<UpdateMailSender> _logger;
	private readonly IMailSender _mailSender;
	private readonly ISystemAccessor _systemAccessor;
	private readonly IPhoneSystem _phoneSystemAccessor;


	public UpdateMailSender(ILogger<UpdateMailSender> logger, IMailSender mailSender, ISystemAccessor systemAccessor, IPhoneSystem phoneSystemAccessor)
	{
		_logger = logger;
		_mailSender = mailSender;
		_systemAccessor = systemAccessor;
		_phoneSystemAccessor = phoneSystemAccessor;
	}

	public async Task SendUpdateResult(bool success, string[]? mailAttachmentFiles = null)
	{
		try
		{
            // Send mail about update result.
            var sipDomain = _systemAccessor.SipDomain;

            string mailSubject, mailBody;
			if (success)
			{			
				_phoneSystemAccessor.ReportLogEvent(LogEventEntryType.Information, "Web Manager", 10009, null, new[] { "" });			
                var updateSuccessful = SafeXDocument.Parse(MailTemplateFuncs.GetRequiredMailTemplate(_phoneSystemAccessor, "UPDATE_SUCCESSFUL"));
                // The resolver returns the SIP domain for the %%FQDN%% key and an empty string for
                // any other key.
                mailSubject = _BRIVOLIA.Mail.MailTemplateSender.GetSubject(updateSuccessful, x => x == "%%FQDN%%" ? sipDomain : "");
                mailBody = _BRIVOLIA.Mail.MailTemplateSender.GetBody(updateSuccessful, x => x == "%%FQDN%%" ? sipDomain : "");
            }
			else
			{
                _phoneSystemAccessor.ReportLogEvent(LogEventEntryType.Error, "Web Manager", 10010, null, new[] { "" });
                var updateFailed = SafeXDocument.Parse(MailTemplateFuncs.GetRequiredMailTemplate(_phoneSystemAccessor, "UPDATE_FAILED"));
                mailSubject = _BRIVOLIA.Mail.MailTemplateSender.GetSubject(updateFailed, x => x == "%%FQDN%%" ? sipDomain : "");
                mailBody = _BRIVOLIA.Mail.MailTemplateSender.GetBody(updateFailed, x => x == "%%FQDN%%" ? sipDomain : "");
            }

			// This check comes after the log event and template lookup, so a missing template
			// still throws and gets logged even on hosted systems.
			if (_phoneSystemAccessor.IsHosted3CX())
				return;

            mailSubject = mailSubject + " - " + sipDomain;

            _logger.LogInformation("Sending email about SP update result");

            // Attachments are whatever the caller passes; a null value sends the mail without any.
            await _mailSender.SendMailAsync(mailSubject, mailBody, _systemAccessor.PbxErrorMail, mailAttachmentFiles);

        }
		catch (Exception ex)
		{
			_logger.LogError(ex, "Send update result failed");
		}
	}
}
