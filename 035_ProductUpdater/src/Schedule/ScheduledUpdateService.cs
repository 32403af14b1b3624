/*
 * Registers a Quartz job that runs a general update check every two hours, and keeps one more
 * trigger for PBX update installs in step with the stored schedule. Both triggers fire the same
 * ScheduledUpdateExecutor job. Each passes a ScheduleCategoryKey value so the job can tell which
 * category fired. StartAsync schedules the general check, applies the stored PBX schedule once,
 * and only then subscribes to repository changes. Each change rereads the schedule and then
 * replaces, adds or removes the PBX trigger under a fixed key.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Schedule;

public sealed class ScheduledUpdateService : IHostedService
{
    private IUpdateScheduleRepository _repository;
    private IScheduler _scheduler;
    private ILogger<ScheduledUpdateService> _logger;

    /// <summary>
    /// Both triggers are bound to this one job key. The PBX trigger attaches to it through ForJob,
    /// so the job must already be scheduled before a PBX trigger is added.
    /// </summary>
    private readonly JobKey _jobKey;
    /// <summary>
    /// A fixed key lets each reapply find and replace the previous PBX trigger instead of adding a
    /// second one.
    /// </summary>
    private readonly TriggerKey _pbxUpdatesTriggerKey;

    public ScheduledUpdateService(IUpdateScheduleRepository repository, IScheduler scheduler, ILogger<ScheduledUpdateService> logger)
    {
        _repository = repository;
        _scheduler = scheduler;
        _logger = logger;

        _jobKey = new JobKey(nameof(ScheduledUpdateService));
        _pbxUpdatesTriggerKey = new TriggerKey("PbxUpdates", nameof(ScheduledUpdateService));
    }

    /// <summary>
    /// Gives the local zone's offset at the current instant, so a daylight-saving change is picked
    /// up only the next time options are applied.
    /// </summary>
    public static TimeSpan CurrentOffset()
    {
        return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting");

        var generalCheckJobDetail = JobBuilder.Create<ScheduledUpdateExecutor>().WithIdentity(_jobKey).Build();
        var generalCheckJobTrigger = TriggerBuilder.Create()
            .UsingJobData("ScheduleCategoryKey", (int)ScheduleCategory.GeneralCheck)
            .WithIdentity("General", nameof(ScheduledUpdateService))
            .WithDescription("General updates check")
            .WithSimpleSchedule(x =>
            {
                // Fires every two hours, starting one minute after start; a missed firing runs as
                // soon as the scheduler notices it.
                x.WithIntervalInHours(2).RepeatForever().WithMisfireHandlingInstructionFireNow();
            }).StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
            .Build();

        await _scheduler.ScheduleJob(generalCheckJobDetail, generalCheckJobTrigger, cancellationToken);

        // Runs before subscribing, so the PBX trigger reflects the stored schedule even if no
        // change event ever arrives.
        await ReadAndApplyOptions();

        _repository.Updated += OnScheduleRepositoryUpdated;

        _logger.LogInformation("Started");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping");

        _repository.Updated -= OnScheduleRepositoryUpdated;

        _logger.LogInformation("Stopped");

        return Task.CompletedTask;
    }

    private void OnScheduleRepositoryUpdated(object sender, ScheduleChangedNotificationEventArgs e)
    {
        // Blocks the event thread until the triggers are updated; an exception here reaches the
        // repository's handler, which swallows it.
        ReadAndApplyOptions().Wait();
    }

    private async Task ReadAndApplyOptions()
    {
        var schedule = _repository.ReadSchedule();

        // Null when the schedule has no UpdatesPbx entry, which leads to the unschedule branch.
        var pbxUpdates = schedule.Options.FirstOrDefault((ScheduledOptionsForCategory s) => s.Key == ScheduleCategory.UpdatesPbx)?.Value;

        if (pbxUpdates?.Enabled == true)
        {
            // The upper bound of Next is exclusive, so the minute is 0 to 58; the stored minute is
            // discarded and only its hour is used.
            var randomMinute = (byte)Random.Shared.Next(0, 59);
            ITrigger? pbxUpdatesTrigger = null;

            // Shifts the stored time by the local offset and wraps past midnight: 3:00 with +02:00
            // gives 5:00, and 23:00 with +02:00 gives 1:00.
            var localTime = pbxUpdates.Time.ApplyOffset(CurrentOffset());

            if (pbxUpdates.ScheduleType == ScheduleType.Daily)
            {
                pbxUpdatesTrigger = TriggerBuilder.Create().WithIdentity(_pbxUpdatesTriggerKey).UsingJobData("ScheduleCategoryKey", (int)ScheduleCategory.UpdatesPbx)
                .WithDailyTimeIntervalSchedule(x =>
                {
                    // Fires once on each selected weekday, at the adjusted hour and the random
                    // minute.
                    x.OnDaysOfTheWeek(pbxUpdates.Days)
                    .StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(localTime.Hour, randomMinute))
                    .EndingDailyAfterCount(1);
                }).ForJob(_jobKey).Build();
            }
            else if (pbxUpdates.ScheduleType == ScheduleType.Monthly)
            {
                // Only the first day is used, and an empty list yields Sunday (0). Adding 1 maps
                // DayOfWeek 0–6 to cron 1–7, so Wednesday (3) gives 4#1, the first Wednesday of
                // the month.
                var day = (int)pbxUpdates.Days.FirstOrDefault();
                pbxUpdatesTrigger = TriggerBuilder.Create().WithIdentity(_pbxUpdatesTriggerKey).UsingJobData("ScheduleCategoryKey", (int)ScheduleCategory.UpdatesPbx)
                .WithCronSchedule($"0 {randomMinute} {localTime.Hour} ? * {day + 1}#1").ForJob(_jobKey).Build();
            }

            // Stays null for the None or Interval types, in which case any existing PBX trigger is
            // left unchanged.
            if (pbxUpdatesTrigger != null)
            {
                // A null result means no trigger with this key exists yet, so the trigger is
                // scheduled fresh.
                var nextFireTime = await _scheduler.RescheduleJob(_pbxUpdatesTriggerKey, pbxUpdatesTrigger);
                if (!nextFireTime.HasValue)
                {
                    await _scheduler.ScheduleJob(pbxUpdatesTrigger);
                }
            }
        }
        else
        {
            await _scheduler.UnscheduleJob(_pbxUpdatesTriggerKey);
        }
    }
}
