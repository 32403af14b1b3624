/*
 * Runs a periodic recordings-quota check as a hosted service. On each run CheckQuota first runs
 * AutoDelete, at most once per UTC day. It then compares the recordings folder size with the
 * configured quota and sets the stop-recordings parameter through EnforceQuotaService. When usage
 * crosses the configured percentage upward, it sends an e-mail and logs an event-log warning.
 * AutoDelete removes database recording rows in batches over one connection, then hands old files
 * to the same service. Only the last daily-check time and the last usage fraction are kept between
 * runs.
 */
using _BRIVOLIA.Recordings;
using _torreLin.OtherTasks;
using ExtensionUtils;
using GenericUtilsNet;
using GenericUtilsNet.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _torreLin.Recordings;

internal class RecordingsQuotaChecker : IHostedService
{
    private readonly IDelayedTask _task;
    /// <summary>
    /// MinValue makes the first CheckQuota call run AutoDelete at once, because more than a day has
    /// always passed since it.
    /// </summary>
    private DateTime _dtLastDayCheck = DateTime.MinValue.ToUniversalTime();
    /// <summary>
    /// Usage fraction from the last run whose mail step did not fail. It starts at 0, so a first
    /// run that is already over the threshold sends.
    /// </summary>
    private double _prevPercent_rec;
    private readonly IRecordingsFactory _recordingsFactory;
    private readonly IPhoneSystem _phoneSystem;
    private readonly EnforceQuotaService quotaService;
    private readonly NpgsqlDataSource dataSource;
    private readonly ILogger<RecordingsQuotaChecker> logger;

    public RecordingsQuotaChecker(IRecordingsFactory recordingsFactory, IPhoneSystem phoneSystem, CreateDelayedTask createDelayedTask, EnforceQuotaService quotaService, NpgsqlDataSource dataSource, ILogger<RecordingsQuotaChecker> logger)
    {
        this.quotaService = quotaService;
        this.dataSource = dataSource;
        this.logger = logger;
        _phoneSystem = phoneSystem;
        // The check period is passed as a lambda over quotaService.CheckPeriod rather than as its
        // current value.
        _task = createDelayedTask(() => quotaService.CheckPeriod, CheckQuota, "Check quotas", true);
        _recordingsFactory = recordingsFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The first check is scheduled three minutes after the host starts.
        _task.StartAfter(TimeSpan.FromMinutes(3));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => _task.Stop();

    private IRecordings GetRecConfig() => _recordingsFactory.CreateRecordings();

    private async Task CheckQuota(CancellationToken cancellationToken)
    {
        string recPath = _phoneSystem.GetRecordingsPath();
        logger.LogInformation("CheckQuota() is triggered");
        logger.LogInformation("Recordings path is {Value}", recPath);

        if ((DateTime.UtcNow - _dtLastDayCheck).TotalDays >= 1)
        {
            // The timestamp is set before AutoDelete runs. If AutoDelete throws, the rest of this
            // check is skipped and deletion is not tried again until a day later.
            _dtLastDayCheck = DateTime.UtcNow;
            await AutoDelete();
            logger.LogInformation("Autodelete is finished. Next check at: {ScheduledAt}", _dtLastDayCheck.AddDays(1).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        }

        var sQuota = _phoneSystem.GetParameterValue("INST_QUOTA_RECORDINGS");
        // A quota of "0" means no limit, and the else branch clears the stop flag.
        if (sQuota != "0")
        {
            if (!double.TryParse(sQuota, out double qr))
            {
                logger.LogWarning("Quota for recordings is not a number: {Value}", sQuota);
                quotaService.SetStopParam(ParameterDefinitions.StopRecordings.Name, false);
                return;
            }
            // The parameter is in gigabytes. For example, "5" becomes 5 × 1024³ = 5368709120
            // bytes.
            qr *= 1024.0 * 1024 * 1024;
            ulong sz = Utilities.GetAudioDirectorySize(recPath, logger);
            logger.LogInformation("Quota for recordings: {Value}. Current size: {Size} ", qr, sz);
            // Recording stops once the folder size reaches the quota. It is allowed again when a
            // later run finds the size below the quota.
            quotaService.SetStopParam(ParameterDefinitions.StopRecordings.Name, sz >= qr);

            var paramSendEmail = _phoneSystem.GetParameterValue(ParameterDefinitions.RecordingSendEmailQuota.Name);

            if (!string.IsNullOrEmpty(paramSendEmail))
            {
                int send_at_quota_reach = int.Parse(paramSendEmail);
                double d_perc_of_quota = (double)(send_at_quota_reach / 100.0);
                // Because qr is a double, sz is converted and the result is a fraction such as
                // 0.82, not an integer quotient.
                double newPercent = (double)(sz / qr);
                bool success = true;

                // Sends only on an upward crossing. With a threshold of 80 (0.8), a previous 0.75
                // and a new 0.82 send. A next run at 0.85 does not send, because the previous
                // value is already 0.82. Falling below 0.8 re-arms the alert.
                if ((_prevPercent_rec < d_perc_of_quota) && (newPercent >= d_perc_of_quota))
                {
                    success = await quotaService.SendMail("RECQUOTA_REACHED", sz, (ulong)qr, newPercent, d_perc_of_quota, recPath);
                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager", 30033, new[] { (d_perc_of_quota).ToString("p1"), $"{((ulong)qr).GetSizeString()}", $"{(sz).GetSizeString()}", newPercent.ToString("p1") }, false);
                }
                else if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("No need to send. Previous folder size = {PrevSize}, current = {CurrSize}, needed for sending = {Count}", _prevPercent_rec.ToString("P1"), newPercent.ToString("P1"), d_perc_of_quota.ToString("P1"));
                }

                // If SendMail reports failure, the old fraction is kept, so the crossing is seen
                // again and the mail is retried on the next run.
                if (success)
                {
                    _prevPercent_rec = newPercent;
                }
            }
            else
            {
                logger.LogInformation("{Name} doesn't exist", ParameterDefinitions.RecordingSendEmailQuota.Name);
            }
        }
        else
        {
            quotaService.SetStopParam(ParameterDefinitions.StopRecordings.Name, false);
        }
    }

    private async Task AutoDelete()
    {
        var autodelete = _phoneSystem.GetParameterValue("INST_AUTODELETE_RECORDINGS");
        // Only the exact value "1" enables deletion.
        if (autodelete == "1")
        {
            logger.LogInformation("Autodelete task for recordings is triggered");
            var dtOlderThen = quotaService.GetAllowedTime("DELETE_RECS_OLDER_THEN");
            IRecordings rc = GetRecConfig();
            int deleted = 0;
            var timer = Stopwatch.StartNew();
            // One connection serves every batch fetch and delete, and the finally block releases
            // it.
            var conn = await dataSource.OpenConnectionAsync(CancellationToken.None);
            try
            {
                while (true)
                {
                    // Fetches up to 1000 recordings older than the cutoff. The loop ends when a
                    // fetch returns none or when no recording of a batch could be deleted.
                    var recs = await rc.BulkFetchRecordings(conn, false, dtOlderThen, 1000);
                    if (recs.Count == 0)
                    {
                        break;
                    }
                    int deletedBefore = deleted;
                    foreach (var rec in recs)
                    {
                        try
                        {
                            await rec.Delete(conn);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            LoggerNet.Log.Error(ex.Message);
                        }
                    }
                    if (deleted == deletedBefore)
                    {
                        break;
                    }
                }

                if (deleted > 0)
                {
                    logger.LogInformation("Deleted {Count} records in total, elapsed {Elapsed}", deleted, timer.Elapsed);
                }
                // After the database rows, files under the recordings path that are older than the
                // same cutoff are passed to quotaService.
                quotaService.DeleteOlderThen(_phoneSystem.GetRecordingsPath(), dtOlderThen);
            }
            finally
            {
                if (conn != null)
                {
                    await conn.DisposeAsync();
                }
            }
        }
        else
        {
            logger.LogInformation("Autodelete task for recordings is turned off");
        }
    }
}
