/*
 * Helpers for a storage-quota check. They read the check interval and the age cutoffs from
 * phone-system parameters, delete audio files created at or before a cutoff, set stop flags in
 * parameters and mail quota warnings to the admin addresses. Parameter values are parsed and
 * clamped, and fixed defaults apply when a value is missing or unparsable. A failed file delete is
 * logged and skipped, and a failed mail is reported as false instead of thrown, so a caller can
 * carry on.
 */
using System.Xml.Linq;
using _BRIVOLIA.Mail;
using static _torreLin.OtherTasks.Utils;

namespace _torreLin.Recordings;

internal class EnforceQuotaService(SOLLAVEX.Configuration.IPhoneSystem phoneSystem, 
    IMailSenderService mailSenderService,
    ILogger<EnforceQuotaService> logger)
{

    /// <summary>
    /// The parameter is read on every access, so a changed value takes effect on the next read.
    /// Values below 1 become 1 minute, so "0" gives 1 minute. An unparsable value, or any exception
    /// from the lookup, gives 30 minutes.
    /// </summary>
    public TimeSpan CheckPeriod
    {
        get
        {
            try
            {
                if (int.TryParse(phoneSystem.GetParameterValue("CHECK_QUOTA_PERIOD_MINUTES"), out int minutes))
                    return TimeSpan.FromMinutes(minutes < 1 ? 1 : minutes);
            }
            catch { }
            
            return TimeSpan.FromMinutes(30);
        }
    }

    /// <summary>
    /// The cutoff is the current UTC date minus the configured number of days. The day count is
    /// clamped to 1..1000, so "5000" becomes 1000 and "-3" becomes 1. An empty or unparsable value
    /// gives 30 days.
    /// </summary>
    public DateTimeOffset GetAllowedTime(string param)
    {
        var paramValue = phoneSystem.GetParameterValue(param);
        int expireDays;
        if(!string.IsNullOrEmpty(paramValue) && int.TryParse(paramValue, out expireDays))
        {
            if (expireDays < 1)
                expireDays = 1;
            if (expireDays > 1000)
                expireDays = 1000;
        }
        else
        {
            expireDays = 30;
        }
        return DateTime.UtcNow.Date.Subtract(TimeSpan.FromDays(expireDays)).ToUniversalTime();
    }

    public async Task<bool> SendMail(string tmpl, ulong curSize, ulong quota, double curPC, double quotaPC, string folder)
    {
        string sendTo;

        // With no admin address configured there is nothing to send, and this counts as success,
        // so callers treat it like a delivered mail.
        sendTo = MailTemplateFuncs.GetAdminEmails(phoneSystem);
        if (string.IsNullOrEmpty(sendTo)) return true;

        XDocument xtmpl = MailTemplateFuncs.LoadMailTemplate(phoneSystem, tmpl);
        logger.LogInformation("Email {Email} will be sent to {To}", tmpl, sendTo);

        string sipDomain = phoneSystem.GetParameterValue("SIPDOMAIN");

        try
        {
            // Each placeholder in the template is resolved through this callback. Sizes go through
            // GetSizeString, and ratios are formatted as percentages with one decimal, so 0.853
            // shows as about 85.3%. Unknown placeholders become empty.
            await mailSenderService.SendMailAsync(xtmpl, (x) => x switch
            {
                "%%CURRENTSIZE%%" => GetSizeString(curSize),
                "%%QUOTASIZE%%" => GetSizeString(quota),
                "%%CURRENTSIZE_PERCENT%%" => curPC.ToString("p1"),
                "%%QUOTA_PERCENT%%" => quotaPC.ToString("p1"),
                "%%FOLDER%%" => folder,
                "%%SIPDOMAIN%%" => sipDomain,
                _ => "",
            }, sendTo!);
        }
        catch (Exception ex) 
        {
            LoggerNet.Log.Exception(ex);
            return false;
        }
        
        return true;
    }

    public void SetStopParam(string name, bool needStop)
    {
        var curValue = phoneSystem.GetParameterValue("QUOTA_"+ name);
        string newValue = needStop ? "1" : "0";
        // The flag is stored as "1" or "0" under the name with a QUOTA_ prefix, and
        // UpdateGlobalParam is then called with the bare name.
        phoneSystem.SetParameter("QUOTA_" + name, newValue);
        phoneSystem.UpdateGlobalParam(name);
    }

    public void DeleteOlderThen(string path, DateTimeOffset dtOlder)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Delete every file older than {ExpiredAt} from {Filename}", dtOlder.ToString("yyyy-MM-dd"), path);

            // Files are chosen by creation time, and a file created exactly at the cutoff is
            // included. A file that can't be deleted is logged and skipped so the rest are still
            // removed. A failure while listing the folder ends the whole pass with one warning.
            foreach (FileInfo fi in GenericUtilsNet.Utilities.EnumerateAudioDirectory(path).Where(fi => fi.CreationTimeUtc <= (DateTimeOffset)dtOlder))
            {
                try
                {
                    File.Delete(fi.FullName);
                }
                catch
                {
                    logger.LogWarning("Can't delete file {Filename}", fi.FullName);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogWarning("Can't cleanup folder {Path}: {ErrorMessage}", path, e.Message);
        }
    }
}
