/*
 * Runs the operating system upgrade script on a background task and reports the result by mail.
 * The parameter DEBIAN_9_UPGRADE links the two methods. UpgradeDebian stores the version moniker
 * from before the upgrade there as a marker. FinalizeUpdate treats a changed moniker as success,
 * mails the result with the upgrade log attached, and then deletes both the log and the marker.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace ProductUpdater.Services;

public class DebianUpgradeService : IDebianUpgradeService
{
    public DebianUpgradeService(ILogger<DebianUpgradeService> logger, DebianUpgradeMailSender mailSender, IPhoneSystem phoneSystemAccessor, ISystemAccessor systemAccessor)
    {
        _logger = logger;
        _mailSender = mailSender;
        _phoneSystemAccessor = phoneSystemAccessor;
        _systemAccessor = systemAccessor;
    }
    /// <summary>
    /// Returns at once; the caller does not wait for the script or the mail.
    /// </summary>
    public void UpgradeDebian()
    {
        // start detached process to do the actual package update
        Task.Run(async () =>
        {
            try
            {
                // If Process.Start throws, for example because the script is missing, the marker
                // is never set. FinalizeUpdate then finds no marker and sends nothing.
                using (var runner = Process.Start(new ProcessStartInfo(OsPaths.Of("/usr/sbin/BRIVOLIAUpgradeDebian12"))))
                {
                    _phoneSystemAccessor.SetParameter("DEBIAN_9_UPGRADE", _systemAccessor.DebianVersionMoniker);
                    runner.WaitForExit();
                }
            }
            catch
            {
                // ignore all exceptions and just finish the update by making next steps
            }
            finally
            {
                // Runs after the script exits or after any failure, so every started upgrade gets
                // a report attempt.
                await FinalizeUpdate();
            }
        });
    }

    public async Task FinalizeUpdate()
    {
        try
        {
            // get the state of update
            var upgrade = _phoneSystemAccessor.GetParameterValue("DEBIAN_9_UPGRADE");
#pragma warning disable S1854 // Unused assignments should be removed
            // A stored "Installing" value is compared as "stretch", so it counts as success unless
            // the current moniker is also "stretch".
            if (upgrade == "Installing")
                upgrade = "stretch"; // chance to be debian 9 update and async did not finished yet
#pragma warning restore S1854 // Unused assignments should be removed
            // A null marker means no upgrade is pending, so there is no mail and no cleanup.
            if (upgrade != null)
            {
                // hard code the log file name as file does not exist anymore during sending mail
                const string UpdateLogBookworm = "/var/lib/3cxpbx/debian10to12.log";
                string logFile = OsPaths.Of(UpdateLogBookworm);

                try
                {
                    // check if system updated by comparing older and current debian version
                    bool success = _systemAccessor.DebianVersionMoniker != upgrade;

                    if (success)
                        _phoneSystemAccessor.SetSuccessfulUpdateTime();

                    string[] attachments = null;
                    if (File.Exists(logFile))
                        attachments = [logFile];

                    // The mail sender logs its own errors, so the cleanup below runs whether or
                    // not the mail went out.
                    await _mailSender.SendUpdateResult(success, attachments);
                }
                finally
                {
                    // attachment file no longer needed so we cleanup it
                    if (File.Exists(logFile))
                        File.Delete(logFile);

                    // remove marker that debian upgrade in progress
                    _phoneSystemAccessor.DeleteParameter("DEBIAN_9_UPGRADE", null);
                }
            }
        }
        catch (Exception ex)
        {
            // The method never throws; cleanup failures end up here too.
            _logger.LogError(ex, "Finalize update failed");
        }
    }

    private readonly ILogger<DebianUpgradeService> _logger;
    private readonly DebianUpgradeMailSender _mailSender;
    private readonly IPhoneSystem _phoneSystemAccessor;
    private readonly ISystemAccessor _systemAccessor;
}
