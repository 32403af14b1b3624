/*
 * Decides the outcome of a hotfix installation from its log and reports it. The log, zip and
 * extraction folder paths are fixed under the app data path at construction and shared with
 * HotfixUpdate, which writes them. FinalizeUpdateAsync consumes the installing marker that the
 * installer sets, and -1 means nothing is pending. A log containing "Installed successfully", in
 * any letter case, counts as success: the sequence is recorded, the update time is stamped and a
 * success mail is sent. Otherwise a failure mail is sent, with the log attached when present.
 * Cleanup then removes all three artifacts.
 */
using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

using SOLLAVEX.Configuration;

using ExtensionUtils;

namespace ProductUpdater.Items;

public class HotfixUpdateFinalizer : IHotfixUpdateFinalizer
{
    private readonly ISystemAccessor _systemAccessor;
    private readonly IMailSender _mailSender;
    private readonly ILogger<HotfixUpdateFinalizer> _logger;
    private readonly IPhoneSystem _phoneSystem;

    /// <summary>
    /// The %%FQDN%% placeholder in both bodies is replaced with the SIP domain before sending.
    /// </summary>
    public const string SuccessUpdateSuject = "BRIVOLIA Notification: Hotfix Install Successful";
    public const string SuccessUpdateBody = "BRIVOLIA Hotfix was successfully installed.\r\n\r\nYour installation at %%FQDN%% successfully installed a hotfix.";

    public const string FailureUpdateSuject = "BRIVOLIA Notification: Hotfix Installation Failed";
    public const string FailedUpdateBody = "BRIVOLIA Hotfix installation failed \r\n \r\nYour installation at %%FQDN%% encountered a problem and the system rolled back to the previous version.\r\n\r\nAttached are the updated log files which contain information about why the update failed. \r\n\r\nTry updating again, and if the problem persists contact support and send the log files.";

    public string HotfixLogFile { get; }
    public string DownloadZipName { get; }
    public string DownloadZipFolder { get; }

    public HotfixUpdateFinalizer(ISystemAccessor systemAccessor, IMailSender mailSender, ILogger<HotfixUpdateFinalizer> logger, IPhoneSystem phoneSystem)
    {
        _logger = logger;
        _mailSender = mailSender;
        _systemAccessor = systemAccessor;
        _phoneSystem = phoneSystem;
        HotfixLogFile = Path.Combine(_systemAccessor.AppDataPath, "hotfix_install.log");
        DownloadZipName = Path.Combine(_systemAccessor.AppDataPath, "hotfix.zip");
        DownloadZipFolder = Path.Combine(_systemAccessor.AppDataPath, "hotfix");
    }

    /// <summary>
    /// Delete the hotfix files
    /// </summary>
    public void Cleanup()
    {
        // Each removal first checks that the item exists, so calling this with nothing on disk has
        // no effect.
        if (Directory.Exists(DownloadZipFolder))
            Directory.Delete(DownloadZipFolder, true);
        if (File.Exists(DownloadZipName))
            File.Delete(DownloadZipName);
        if (File.Exists(HotfixLogFile))
            File.Delete(HotfixLogFile);        
    }

    public async Task FinalizeUpdateAsync()
    {
        int hotfix = _systemAccessor.HotfixInstalling;
        if (hotfix == -1)
            return;
        // The marker is cleared before the log is read, so a second call returns at once instead
        // of reporting the same sequence again.
        _systemAccessor.HotfixInstalling = -1;

        bool success;
        // Reading is retried every three seconds with no limit while it throws, for example on a
        // locked file, and Thread.Sleep blocks the calling thread meanwhile. A missing log does
        // not throw; it just counts as failure.
        while (true)
        {
            try
            {
                success = File.Exists(HotfixLogFile) && File.ReadAllText(HotfixLogFile).Contains("Installed successfully", StringComparison.OrdinalIgnoreCase);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Can't read hotfix installation log: {Message}, retry in 3 seconds", ex.Message);
                Thread.Sleep(TimeSpan.FromSeconds(3));
                continue;
            }
        }
        if (success)
        {
            // Only a success advances the recorded hotfix, so a failed sequence can be installed
            // again later.
            _systemAccessor.Hotfix = hotfix;
            _logger.LogInformation("Succeeded installing hotfix sequence {Value}", hotfix);
            _phoneSystem.SetSuccessfulUpdateTime();
            await _mailSender.SendMailAsync(SuccessUpdateSuject, SuccessUpdateBody.Replace("%%FQDN%%", _systemAccessor.SipDomain, StringComparison.Ordinal), _systemAccessor.PbxErrorMail);
        }
        else
        {
            _logger.LogError("Failed installing hotfix sequence {Value}", hotfix);
            // The attachment list is empty when no log exists.
            string[] attach = File.Exists(HotfixLogFile) ? [HotfixLogFile]: [];
            await _mailSender.SendMailAsync(FailureUpdateSuject, FailedUpdateBody.Replace("%%FQDN%%", _systemAccessor.SipDomain, StringComparison.Ordinal), _systemAccessor.PbxErrorMail, attach);
        }
        // The log is deleted only after the mail has been sent, because the failure mail attaches
        // it.
        Cleanup();
    }
}
