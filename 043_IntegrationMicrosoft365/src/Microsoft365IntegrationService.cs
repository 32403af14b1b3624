/*
 * Hosted service that keeps the directory synchronization running. It registers a Quartz job for
 * Microsoft365SyncJob on a daily trigger whose time comes from a phone system parameter, fires the
 * job once right away, and fires it again whenever the configuration repository raises Updated. In
 * multi-company mode both start and stop do nothing. StopAsync unsubscribes first and then deletes
 * the job from the scheduler.
 */
using ExtensionUtils;
using Quartz;
using Graph.Access;
using Integration.Microsoft365.Synchronization;
using Graph.Access.Configuration;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365;

/// <summary>
/// Synchronizes data from Microsoft 365 global catalog.
/// </summary>
public class Microsoft365IntegrationService : Microsoft.Extensions.Hosting.IHostedService
{

    /// <summary>
    /// If Office365SyncTime is not set, then use 5 AM
    /// </summary>
    private static readonly TimeSpan DefaultStartTime = new TimeSpan(hours: 5, minutes: 0, seconds: 0);
    /// <summary>
    /// Fixed keys, so that TriggerJob, ScheduleJob and DeleteJob all address the same stored job
    /// and trigger.
    /// </summary>
    private static readonly JobKey _syncJobKey = new JobKey("SOLLAVEXOffice365Connector", nameof(Microsoft365IntegrationService));
    private static readonly TriggerKey _triggerKey = new TriggerKey("SOLLAVEXRecurringSyncTrigger", nameof(Microsoft365IntegrationService));

    private IMicrosoft365ConfigurationRepository _configurationRepository;
    private IPhoneSystem _phoneSystem;
    private ILogger<Microsoft365IntegrationService> _logger;
    private IScheduler _scheduler;

    /// <summary>
    /// A string representing the integration parameter stored in the BRIVOLIA Phone System.
    /// </summary>
    public const string Office365SyncTime = "OFFICE365_SYNC_TIME";

    private const string Group = nameof(Microsoft365IntegrationService);

    private readonly bool _isMulticompanyMode;

    /// <summary>
    /// Creates new instance of <see cref="Microsoft365IntegrationService"/>
    /// </summary>
    /// <param name="phoneSystem">Provides access to BRIVOLIA Phone System</param>
    /// <param name="logger">Provides logging</param>
    public Microsoft365IntegrationService( IMicrosoft365ConfigurationRepository configurationRepository, IPhoneSystem phoneSystem, ILogger<Microsoft365IntegrationService> logger, IScheduler scheduler)
    {
        _configurationRepository = configurationRepository;
        _phoneSystem = phoneSystem;
        _logger = logger;
        _scheduler = scheduler;

        // Read once here; StartAsync and StopAsync both rely on this value, so a later mode change
        // does not affect the running service.
        _isMulticompanyMode = _phoneSystem.IsMultiCompanyMode();
    }

    /// <summary>
    /// An event handler has to be async void, so everything is caught inside it; a failed trigger
    /// is dropped and the next update or daily run tries again.
    /// </summary>
    private async void ConfigurationRepository_Updated(object? sender, Microsoft365ConfigurationEventArgs e)
    {
        try
        {
            _logger.LogInformation("Event: Configuration repository updated");
            await _scheduler.TriggerJob(_syncJobKey);
        }
        catch (Exception)
        {
        }
    }

    /// <inheritdoc/>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_isMulticompanyMode)
        {
            _logger.LogInformation("General MS 365 sync is not available in Startup mode");
            return;
        }

        // The job must be stored by ScheduleJob before TriggerJob can start an immediate run for
        // its key.
        await ScheduleRecurringSync(cancellationToken);
        await _scheduler.TriggerJob(_syncJobKey, cancellationToken);

        // The service subscribes only after the first run was requested, so configuration updates
        // cause additional runs from then on.
        _configurationRepository.Updated += ConfigurationRepository_Updated;
    }

    /// <inheritdoc/>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_isMulticompanyMode)
        {
            return;
        }

        _configurationRepository.Updated -= ConfigurationRepository_Updated;
        
        await _scheduler.DeleteJob(_syncJobKey, cancellationToken);
    }

    private async Task ScheduleRecurringSync(CancellationToken cancellationToken)
    {
        var syncTime = _phoneSystem.GetParameterValue(Office365SyncTime);
        // "06:30" parses to 6 h 30 min; an empty or unparsable value such as "abc" falls back to
        // 05:00 and writes "05:00:00" back as the parameter.
        if (string.IsNullOrWhiteSpace(syncTime) || !TimeSpan.TryParse(syncTime, out var startTime)) 
        {
            _phoneSystem.SetParameter(Office365SyncTime, DefaultStartTime.ToString());
            startTime = DefaultStartTime;
        }

        IJobDetail job = JobBuilder.Create<Microsoft365SyncJob>()
            .WithIdentity(_syncJobKey)
            .Build();

        // Fires at the parsed hour and minute (seconds are ignored); EndingDailyAfterCount(1)
        // limits it to one run per day, and the misfire setting skips a run missed while the
        // scheduler was down.
        ITrigger trigger = TriggerBuilder.Create().WithDailyTimeIntervalSchedule(
                s =>
                {
                    s.OnEveryDay().StartingDailyAt(
                        TimeOfDay.HourAndMinuteOfDay(startTime.Hours, startTime.Minutes))
                        .EndingDailyAfterCount(1)
                        .WithMisfireHandlingInstructionDoNothing();

                })
            .WithIdentity(_triggerKey)
            .ForJob(_syncJobKey)
            .Build();

        await _scheduler.ScheduleJob(job, trigger, cancellationToken);
    }
}
