/*
 * A Quartz job that keeps calendar presence current or clears it. Once the integration is
 * configured, it syncs every user's events up to a window that ends "interval" hours from now. If
 * user sync or calendar-as-presence is off, it clears all events instead. It then records the
 * run's outcome as the calendar sync status. DisallowConcurrentExecution keeps two runs of the job
 * from overlapping.
 */
using Integration.Google.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using static Integration.Google.Workspace.UserSync.GoogleSyncUtils;
using Integration.Google.Workspace.UserSync;

namespace Integration.Google.Workspace.CalendarEvents;

/// <summary>
/// The calendar event sync job class
/// </summary>
[DisallowConcurrentExecution]
public sealed class GoogleCalendarEventSyncJob : IJob
{
    private readonly IGoogleCalendarSyncService syncService;
    private readonly IGoogleConfigurationRepository configurationRepository;
    private readonly IPhoneSystem phoneSystem;
    private readonly ILogger<GoogleCalendarEventSyncJob> logger;

    /// <summary>
    /// This job-data key holds the sync window length in hours, stored as a double.
    /// </summary>
    public const string JOB_INTERVAL = "job-interval";

    /// <summary>
    /// Initializes the GoogleCalendarEventSyncJob instance
    /// </summary>
    public GoogleCalendarEventSyncJob(IGoogleCalendarSyncService syncService, IGoogleConfigurationRepository configurationRepository, IPhoneSystem phoneSystem, ILogger<GoogleCalendarEventSyncJob> logger)
    {
        this.syncService = syncService;
        this.configurationRepository = configurationRepository;
        this.phoneSystem = phoneSystem;
        this.logger = logger;
    }

    /// <summary>
    /// Executes calendar event synchronization
    /// </summary>
    public Task Execute(IJobExecutionContext context)
    {
        var config = configurationRepository.Configuration;
        if (!GoogleWorkspaceUtils.IsConfigured(config))
        {
            return Task.CompletedTask;
        }

        // The value must be a boxed double, so an int stored under this key also fails the match
        // and throws.
        if (context.MergedJobDataMap.Get(JOB_INTERVAL) is not double interval)
        {
            throw new ArgumentNullException(nameof(JOB_INTERVAL));
        }

        // A TaskCanceledException is swallowed and leaves the status unchanged. Any other
        // exception is logged and its message becomes the error status.
        try
        {
            var userSyncConfig = config.UserSyncConfiguration;

            if (userSyncConfig.IsEnabled && userSyncConfig.UseCalendarEventsAsPresence)
            {
                // For example, an interval of 1.5 makes the window end 90 minutes after the
                // current UTC time.
                var syncWindowEnd = DateTimeOffset.UtcNow.Add(TimeSpan.FromHours(interval));
                syncService.SyncAll(syncWindowEnd);
            }
            else
            {
                syncService.ClearAll();
            }

            // The status is set to OK only when the sync or clear finished without throwing.
            phoneSystem.SetGoogleCalendarSyncStatusToOk();
        }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            logger.LogError(e, "Error has been happen during the sync job");
            phoneSystem.SetGoogleCalendarSyncStatus(new GoogleSyncStatus(e.Message));
        }

        return Task.CompletedTask;
    }
}
