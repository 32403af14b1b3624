/*
 * Checks the voicemail folder against its quota from a delayed task, in the same way as the
 * recordings checker. It sets the stop-voicemail parameter through EnforceQuotaService and sends a
 * one-time e-mail and event-log warning when usage rises past a configured percentage. The only
 * state kept between runs is the last usage fraction, which drives that upward-crossing test.
 * There is no auto-delete step here.
 */
using _torreLin.OtherTasks;
using ExtensionUtils;
using GenericUtilsNet;
using GenericUtilsNet.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _torreLin.Recordings;

internal class VoicemailQuotaChecker : IHostedService
{
    private readonly IDelayedTask _task;
    /// <summary>
    /// Last usage fraction from a run whose mail step did not fail; it starts at 0.
    /// </summary>
    private double _prevPercent_vm;
    private readonly IPhoneSystem _phoneSystem;
    private readonly EnforceQuotaService quotaService;
    private readonly ILogger<VoicemailQuotaChecker> logger;

    public VoicemailQuotaChecker(IPhoneSystem phoneSystem, EnforceQuotaService quotaService, CreateDelayedTask createDelayedTask, ILogger<VoicemailQuotaChecker> logger)
    {
        this.logger = logger;
        _phoneSystem = phoneSystem;
        this.quotaService = quotaService;
        _task = createDelayedTask(() => quotaService.CheckPeriod, CheckQuota, "Check quotas", true);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The first run is scheduled three minutes after the host starts.
        _task.StartAfter(TimeSpan.FromMinutes(3));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => _task.Stop();

    private async Task CheckQuota(CancellationToken cancellationToken)
    {
        var vmPath = _phoneSystem.GetVoicemailPath();

        logger.LogInformation("CheckQuota() is triggered");
        logger.LogInformation("Voicemail path is {Value}", vmPath);

        var sQuota = _phoneSystem.GetParameterValue("INST_QUOTA_VMBOX");
        // "0" disables the quota, and the else branch clears the stop flag.
        if (sQuota != "0")
        {
            if (!double.TryParse(sQuota, out double qvm))
            {
                logger.LogWarning("INST_QUOTA_VMBOX value {Value} is not a number", sQuota);
                quotaService.SetStopParam(ParameterDefinitions.StopVMRecordings.Name, false);
                return;
            }
            // The quota is given in gigabytes, so "2" becomes 2147483648 bytes.
            qvm *= 1024.0 * 1024 * 1024;
            ulong sz = Utilities.GetAudioDirectorySize(vmPath, logger);
            logger.LogInformation("Quota for VMBox: {Value}. Current size: {Size} ", qvm, sz);
            quotaService.SetStopParam(ParameterDefinitions.StopVMRecordings.Name, sz >= qvm);

            var param = _phoneSystem.GetParameterValue("SEND_EMAIL_WHEN_VMQUOTA_REACHED");

            if (!string.IsNullOrEmpty(param))
            {
                // The percentage is a whole number, so "90" gives a threshold of 0.9. A
                // non-numeric value throws here and ends this run.
                int send_at_quota_reach = int.Parse(param);
                double d_perc_of_quota = (double)(send_at_quota_reach / 100.0);
                double newPercent = (double)(sz / qvm);
                bool success = true;

                // Mails only when the fraction goes from below the threshold to at or above it.
                // Staying above the threshold sends nothing further.
                if ((_prevPercent_vm < d_perc_of_quota) && (newPercent >= d_perc_of_quota))
                {
                    success = await quotaService.SendMail("VMQUOTA_REACHED", sz, (ulong)qvm, newPercent, d_perc_of_quota, vmPath);
                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager", 30034, new[] { (d_perc_of_quota).ToString("p1"), $"{((ulong)qvm).GetSizeString()}", $"{(sz).GetSizeString()}", newPercent.ToString("p1") }, false);
                }
                else if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("No need to send. Previous folder size = {PrevSize}, current = {CurrSize}, needed for sending = {Value}", _prevPercent_vm.ToString("P1"), newPercent.ToString("P1"), d_perc_of_quota.ToString("P1"));
                }

                // A failed send keeps the old fraction, so the next run tries again.
                if (success)
                {
                    _prevPercent_vm = newPercent;
                }
            }
            else
            {
                logger.LogInformation("SEND_EMAIL_WHEN_VMQUOTA_REACHED doesn't exist");
            }
        }
        else
        {
            quotaService.SetStopParam("STOP_VM", false);
        }
    }
}
