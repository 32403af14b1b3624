/*
 * Registers three Quartz jobs for the Google Workspace integration when the host starts and
 * deletes them when it stops, doing nothing in multi-company mode. User sync and calendar sync run
 * once a day at the time held in the GW_SYNC_TIME parameter, and each is also fired once at start.
 * Directory sync repeats every four hours. After scheduling, a configuration-changed handler is
 * subscribed that fires all three jobs at once; stop unsubscribes it before deleting the jobs.
 */
using ExtensionUtils;
using Integration.Google.Workspace.CalendarEvents;
using Integration.Google.Workspace.DirectorySync;
using Integration.Google.Workspace.UserSync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace;

public sealed class GoogleWorkspaceIntegrationService(
    IGoogleConfigurationRepository configurationRepository,
    IPhoneSystem phoneSystem,
    IScheduler scheduler,
    ILogger<GoogleWorkspaceIntegrationService> logger)
    : IHostedService
{
    /// <summary>
    /// Fallback daily start time of 05:00; LoadSyncTime also writes it back to the parameter.
    /// </summary>
    private static readonly TimeSpan DefaultSyncStartTime = new(5, 0, 0);

    private const string Group = "GoogleWorkspaceIntegrationService";
    /// <summary>
    /// Phone-system parameter holding the daily sync time as TimeSpan text, e.g. "05:00:00".
    /// </summary>
    private const string GoogleWorkspaceSyncTime = "GW_SYNC_TIME";

    /// <summary>
    /// The three trigger keys share one name and differ only by group, which keeps them distinct in
    /// Quartz.
    /// </summary>
    internal static readonly JobKey UserSyncJobKey = new("SOLLAVEX-GW-UserSync", "GW-UserSync");
    private static readonly TriggerKey syncTriggerKey = new("SOLLAVEXRecurringSyncTrigger", "GW-UserSync");

    internal static readonly JobKey CalendarEventSyncJobKey = new("SOLLAVEX-GW-Calendar", "GW-Calendar");
    private static readonly TriggerKey calendarEventTriggerKey = new("SOLLAVEXRecurringSyncTrigger", "GW-Calendar");

    private static readonly TimeSpan DefaultDirectorySyncInterval = new(4, 0, 0);
    internal static readonly JobKey DirectorySyncJobKey = new("SOLLAVEX-GW-Directory", "GW-Directory");
    private static readonly TriggerKey directorySyncTriggerKey = new("SOLLAVEXRecurringSyncTrigger", "GW-Directory");

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // StopAsync makes the same check, so in this mode nothing is scheduled, subscribed or
        // deleted.
        if (phoneSystem.IsMultiCompanyMode()) return;

        // TriggerJob runs a stored job now, so the job must be scheduled first. Without the
        // immediate trigger, the first run would wait until the next daily sync time.
        await this.ScheduleSyncJobSync(cancellationToken);
        await scheduler.TriggerJob(UserSyncJobKey, cancellationToken);

        await this.ScheduleCalendarEventJobSync(cancellationToken);
        await scheduler.TriggerJob(CalendarEventSyncJobKey, cancellationToken);

        // No explicit trigger here: the simple trigger has no start time set, so its first firing
        // is at build time.
        await this.ScheduleDirectorySyncJobSync(cancellationToken);

        // Subscribed last, so a configuration change only triggers jobs that already exist.
        configurationRepository.ConfigurationChanged += this.OnConfigurationChanged;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (phoneSystem.IsMultiCompanyMode()) return;

        configurationRepository.ConfigurationChanged -= this.OnConfigurationChanged;

        // Deleting a job also removes its triggers, so start can schedule them again under the
        // same keys.
        await scheduler.DeleteJob(UserSyncJobKey, cancellationToken);
        await scheduler.DeleteJob(CalendarEventSyncJobKey, cancellationToken);
        await scheduler.DeleteJob(DirectorySyncJobKey, cancellationToken);
    }

    private async Task ScheduleSyncJobSync(CancellationToken cancellationToken)
    {
        var syncTime = this.LoadSyncTime();

        var job = JobBuilder
            .Create<GoogleUserSyncJob>()
            .WithIdentity(UserSyncJobKey)
            .Build();

        // A daily interval schedule with EndingDailyAfterCount(1) fires once a day at syncTime;
        // e.g. "06:30:00" gives one run at 06:30 every day. Seconds are dropped, and missed
        // firings are skipped rather than run late.
        var trigger = TriggerBuilder
            .Create()
            .WithDailyTimeIntervalSchedule(s => s
                .OnEveryDay()
                .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(syncTime.Hours, syncTime.Minutes))
                .EndingDailyAfterCount(1)
                .WithMisfireHandlingInstructionDoNothing())
            .WithIdentity(syncTriggerKey)
            .ForJob(UserSyncJobKey)
            .Build();

        await scheduler.ScheduleJob(job, trigger, cancellationToken);
    }

    private async Task ScheduleCalendarEventJobSync(CancellationToken cancellationToken)
    {
        var syncTime = this.LoadSyncTime();

        var job = JobBuilder
            .Create<GoogleCalendarEventSyncJob>()
            .UsingJobData("job-interval", TimeSpan.FromDays(1).TotalHours)
            .WithIdentity(CalendarEventSyncJobKey)
            .Build();

        var trigger = TriggerBuilder
            .Create()
            .WithDailyTimeIntervalSchedule(x => x
                .OnEveryDay()
                .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(syncTime.Hours, syncTime.Minutes))
                .EndingDailyAfterCount(1)
                .WithMisfireHandlingInstructionDoNothing())
            .WithIdentity(calendarEventTriggerKey)
            .ForJob(CalendarEventSyncJobKey)
            .Build();

        await scheduler.ScheduleJob(job, trigger, cancellationToken);
    }

    private async Task ScheduleDirectorySyncJobSync(CancellationToken cancellationToken)
    {
        var job = JobBuilder
            .Create<GoogleDirectorySyncJob>()
            .UsingJobData("job-interval", DefaultDirectorySyncInterval.TotalMinutes)
            .WithIdentity(DirectorySyncJobKey)
            .Build();

        var trigger = TriggerBuilder.Create()
            .WithSimpleSchedule(x => x.WithIntervalInMinutes((int)DefaultDirectorySyncInterval.TotalMinutes).RepeatForever())
            .WithIdentity(directorySyncTriggerKey)
            .ForJob(DirectorySyncJobKey)
            .Build();

        await scheduler.ScheduleJob(job, trigger, cancellationToken);
    }

    /// <summary>
    /// Fires all three jobs without a cancellation token; the configuration argument is not read
    /// here.
    /// </summary>
    private async void OnConfigurationChanged(object? _, GoogleConfiguration configuration)
    {
        try
        {
            logger.LogInformation("Configuration has just been updated");

            await scheduler.TriggerJob(UserSyncJobKey);
            await scheduler.TriggerJob(CalendarEventSyncJobKey);
            await scheduler.TriggerJob(DirectorySyncJobKey);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// When the parameter is blank or TimeSpan.TryParse rejects it, 05:00:00 is stored and
    /// returned, so later reads find a valid value. Each daily job calls this separately, so both
    /// use the same time unless the parameter changes between the calls.
    /// </summary>
    private TimeSpan LoadSyncTime()
    {
        var syncTimeValue = phoneSystem.GetParameterValue(GoogleWorkspaceSyncTime);

        if (string.IsNullOrWhiteSpace(syncTimeValue) || !TimeSpan.TryParse(syncTimeValue, out var syncTime))
        {
            phoneSystem.SetParameter(GoogleWorkspaceSyncTime, DefaultSyncStartTime.ToString());
            syncTime = DefaultSyncStartTime;
        }

        return syncTime;
    }
}
