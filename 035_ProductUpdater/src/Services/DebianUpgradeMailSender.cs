/*
 * Reports the outcome of an operating system upgrade. It writes a success or failure event to the
 * phone system's event log and loads the matching required mail template. Unless the system is
 * hosted, it then mails that template to the PBX error address with placeholders filled and the
 * given files attached. Every exception is logged and swallowed, so callers never see a failure
 * from this class.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Mail;
using ExtensionUtils;

namespace ProductUpdater.Services;

public class DebianUpgradeMailSender
{
    public DebianUpgradeMailSender(ILogger<DebianUpgradeMailSender> logger, ISystemAccessor systemAccessor, IPhoneSystem phoneSystemAccessor,
        IMailSenderService mailSenderService)
    {
        _logger = logger;
        _systemAccessor = systemAccessor;
        _phonesystem = phoneSystemAccessor;
        _mailSender = mailSenderService;
    }

    /// <summary>
    /// A null attachment list passes null to the mail service rather than an empty sequence.
    /// </summary>
    public async Task SendUpdateResult(bool success, string[] mailAttachmentFiles = null)
    {
        try
        {
            string sipdomain = _systemAccessor.SipDomain;

            XDocument template;
            if (success)
            {
                _phonesystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "Web Manager", 10011, null, new string[] { "" }, false);
                template = SafeXDocument.Parse(MailTemplateFuncs.GetRequiredMailTemplate(_phonesystem, "SPUPDATEDEBIANSUCCESS"));
            }
            else
            {
                _phonesystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 10012, null, new string[] { "" }, false);
                template = SafeXDocument.Parse(MailTemplateFuncs.GetRequiredMailTemplate(_phonesystem, "SPUPDATEDEBIANFAILED"));
            }

            // On hosted systems the event is still logged but no mail is sent.
            if (_phonesystem.IsHosted3CX())
                return;

            string login = _phonesystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC").TrimEnd('/');

            _logger.LogInformation("Sending email about Debian Upgrade");

            // Any placeholder other than the two shown is replaced with an empty string.
            await _mailSender.SendMailAsync(template,
                x => x switch
                {
                    "%%SIPDOMAIN%%" => sipdomain,
                    "%%LOGIN_HERE%%" => login,
                    _ => ""
                },
                _systemAccessor.PbxErrorMail,
                mailAttachmentFiles?.Select(x => new Attachment(x)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Send Debian Upgrade result failed");
        }
    }

    private readonly ILogger<DebianUpgradeMailSender> _logger;
    private readonly ISystemAccessor _systemAccessor;
    private readonly IPhoneSystem _phonesystem;
    private readonly IMailSenderService _mailSender;
}
