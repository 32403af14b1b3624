/*
 * Keeps one Quartz trigger per visible group, all firing a single shared durable job once a day at
 * the group's configured hour and minute in its time zone. StartAsync registers the job, schedules
 * every visible group, then subscribes to parameter and phone-system events; StopAsync
 * unsubscribes and deletes the job. Each trigger carries the group ID in its job data, which tells
 * the shared job which group to report on. A per-group cache of the last applied configuration
 * lets change events skip groups whose settings are unchanged. The same cache limits unscheduling
 * to groups that were actually scheduled.
 */
using _torreLin.ObjectModelManager;
using _BRIVOLIA.Reports;
using _BRIVOLIA.Reports.Extensions;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Group = SOLLAVEX.Configuration.Group;
using IPhoneSystem = SOLLAVEX.Configuration.IPhoneSystem;
using LoggerNet;
using Parameter = SOLLAVEX.Configuration.Parameter;
using SOLLAVEX.Configuration;
using ExtensionUtils;


namespace _torreLin.ScheduledReports
{
    class ScheduledReportsService : IHostedService
    {
        /// <summary>
        /// Every group trigger targets this one job key, so the job must be stored before any
        /// trigger is scheduled.
        /// </summary>
        private static readonly JobKey JobIdentity = new JobKey("ScheduledReportsService");

        private readonly IPhoneSystem _phoneSystem;
        private readonly ILogger<ScheduledReportsService> _logger;
        private readonly IObjectModelManager _objectModelManager;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Holds the last configuration scheduled for each group ID. A key here means that group
        /// has a trigger.
        /// </summary>
        private readonly Dictionary<int, GroupReportsConfiguration> _groupIdToConfiguration;

        public ScheduledReportsService(
            IPhoneSystem phoneSystem,
            ILogger<ScheduledReportsService> logger,
            IObjectModelManager objectModelManager,
            IScheduler scheduler
        )
        {
            _phoneSystem = phoneSystem;
            _logger = logger;
            _objectModelManager = objectModelManager;
            _scheduler = scheduler;
            _groupIdToConfiguration = new Dictionary<int, GroupReportsConfiguration>();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            Log.Info($"Starting {nameof(ScheduledReportsService)}");

            // StoreDurably lets Quartz accept the job with no triggers attached and keep it after
            // every group trigger is gone.
            var job = JobBuilder.Create<SendReportEmailsJob>()
                .WithIdentity(JobIdentity)
                .StoreDurably()
                .Build();

            // With replace set to false, an existing job under this key makes the call throw
            // instead of being overwritten.
            await _scheduler.AddJob(job, false, cancellationToken);

            // The initial pass runs before the handlers are attached, so change events only arrive
            // after every visible group has a trigger and a cache entry.
            await RescheduleAllGroupsReports(cancellationToken);

            _objectModelManager.ParameterChanged += Instance_ParameterChanged;
            _phoneSystem.Updated += PhoneSystem_Updated;
            _phoneSystem.Deleted += PhoneSystem_Deleted;
        }

        private void PhoneSystem_Updated(object? sender, NotificationEventArgs e)
        {
            // Objects that are not groups come through as null and are ignored; hidden groups are
            // skipped but not unscheduled.
            var group = e.ConfObject as Group;

            if (group is not null && !group.IsHidden())
            {
                RescheduleGroupReports(group).Wait();
            }
        }

        private void PhoneSystem_Deleted(object? sender, NotificationEventArgs e)
        {
            var group = e.ConfObject as Group;

            if (group is not null)
            {
                // Remove returns false for groups never cached, such as hidden ones, so only
                // groups that got a trigger reach UnscheduleGroupReports.
                if (_groupIdToConfiguration.Remove(group.ID))
                {
                    UnscheduleGroupReports(group).Wait();
                }
            }
        }

        private void Instance_ParameterChanged(
            NotificationEventArgs args, UpdateOperation op)
        {
            // The cast assumes every change carries a Parameter; any other object makes it throw.
            var param = ((Parameter)args.ConfObject);

            // Both the report hour and the default time zone can change every group's schedule, so
            // all groups are rechecked. RescheduleGroupReports then touches only those whose
            // computed configuration differs from the cached one.
            if (param.Name.Equals(
                    ReportsExtensions.ReportGenerationHourParameterName) ||
                param.Name.Equals(
                    ParameterDefinitions.PsDefaultTimeZoneId.Name))
            {
                RescheduleAllGroupsReports().Wait();
            }
        }

        private async Task RescheduleAllGroupsReports(CancellationToken cancellationToken = default)
        {
            // The using disposes the retrieved group objects once the loop ends.
            using var groups = _phoneSystem
                .GetAll<Group>()
                .GetDisposer()
                .Extract(group => !group.IsHidden())
                .GetDisposer();

            foreach (var group in groups)
            {
                await RescheduleGroupReports(group, cancellationToken);
            }
        }

        private async Task RescheduleGroupReports(Group group, CancellationToken cancellationToken = default)
        {
            if (group.IsHidden())
                return;

            GroupReportsConfiguration newConfiguration = group.GetReportsConfiguration(_phoneSystem);

            // A group is (re)scheduled when it has no cached configuration, as on startup, or when
            // its settings changed. Otherwise nothing happens, including the RUN_REPORT_ON_INIT
            // check.
            if (!_groupIdToConfiguration.TryGetValue(group.ID, out GroupReportsConfiguration? currentConfiguration) ||
                !currentConfiguration.HasSameContents(newConfiguration))
            {
                TriggerKey triggerKey = GetGroupTriggerKey(group.ID);

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // With no saved fire time, the trigger starts now and fires at the next matching
                // time of day.
                DateTimeOffset next = group.GetScheduledReportNextFireTimeUtc() ?? now;
                // The start is the earlier of now and the saved next fire time. Example: saved
                // 07:00 today and now 09:30 gives a 07:00 start. The missed 07:00 run stays the
                // trigger's first fire time, and ignoring misfires makes Quartz fire it late
                // instead of skipping it.
                DateTimeOffset entryDate = next > now ? now : next;

                ITrigger trigger = TriggerBuilder.Create()
                    .ForJob(JobIdentity)
                    .WithIdentity(triggerKey)
                    .WithSchedule(
                        CronScheduleBuilder.DailyAtHourAndMinute(
                            hour: newConfiguration.ExecutionTime.Hours,
                            minute: newConfiguration.ExecutionTime.Minutes)
                        .InTimeZone(newConfiguration.TimeZoneInfo)
                        .WithMisfireHandlingInstructionIgnoreMisfires()
                    )
                    .UsingJobData("GroupId", group.ID)
                    .StartAt(entryDate)
                    .Build();

                // A null trigger means the group has none yet. An existing key needs
                // RescheduleJob, which replaces the old trigger under the same key.
                if ((await _scheduler.GetTrigger(triggerKey, cancellationToken).ConfigureAwait(false)) is null)
                {
                    // Schedule
                    await _scheduler.ScheduleJob(trigger, cancellationToken).ConfigureAwait(false);
                    _logger.LogInformation(
                        "Schedule job for Sending Scheduled Reports for group with number '{GroupNumber}' " +
                        "and id '{GroupId}', daily at {ExecutionTime:D2}:{Minutes:D2}, at timezone '{Timezone}'",
                        group.Number,
                        group.ID,
                        newConfiguration.ExecutionTime.Hours,
                        newConfiguration.ExecutionTime.Minutes,
                        newConfiguration.TimeZoneInfo.DisplayName);
                }
                else
                {
                    // Reschedule
                    _logger.LogInformation(
                        "Reschedule job for Sending Scheduled Reports for group with number '{GroupNumber}' " +
                        "and id '{GroupId}', daily at {ExecutionTime:D2}:{Minutes:D2}, at timezone '{Timezone}'",
                        group.Number,
                        group.ID,
                        newConfiguration.ExecutionTime.Hours,
                        newConfiguration.ExecutionTime.Minutes,
                        newConfiguration.TimeZoneInfo.DisplayName);
                    await _scheduler.RescheduleJob(triggerKey, trigger, cancellationToken).ConfigureAwait(false);
                }

                // The cache is only updated after the scheduler call returns, so a throwing call
                // leaves the old entry and a later event tries again.
                _groupIdToConfiguration[group.ID] = newConfiguration;

                // The next fire time is persisted on the group, so the next start can compute its
                // start time from it.
                DateTimeOffset? nextExecutionTime = trigger.GetNextFireTimeUtc();
                group.SaveScheduledReportNextFireTimeUtc(nextExecutionTime);

                _logger.LogInformation(
                    "Next execution of scheduled reports for group with with number '{GroupNumber}' " +
                    "and id '{GroupId}', set to {NextExecutionTime}",
                    group.Number,
                    group.ID,
                    nextExecutionTime?.ToString() ?? "N/A");

                // When the group property is "1", the job also runs immediately for this group.
                // This happens on every path that reaches here, including the first scheduling at
                // startup.
                if (group.GetPropertyValue("RUN_REPORT_ON_INIT") == "1")
                {
                    await _scheduler.TriggerJob(
                        JobIdentity,
                        new JobDataMap(1) { { "GroupId", group.ID } },
                        cancellationToken);
                }
            }
        }

        private async Task UnscheduleGroupReports(Group group, CancellationToken cancellationToken = default)
        {
            TriggerKey triggerKey = GetGroupTriggerKey(group.ID);

            // Only this group's trigger is removed; the shared durable job stays for the other
            // groups.
            await _scheduler.UnscheduleJob(triggerKey, cancellationToken);

            _logger.LogInformation(
                "Unscheduled job for Sending Scheduled Reports " +
                "for group with number '{GroupNumber}' " +
                "and id '{GroupId}'",
                group.Number,
                group.ID);
        }

        private static TriggerKey GetGroupTriggerKey(int groupId)
        {
            // The trigger name is the group ID and the trigger group is the service name, giving
            // exactly one trigger key per group.
            return new TriggerKey(groupId.ToString(), nameof(ScheduledReportsService));
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            Log.Info($"Stopping {nameof(ScheduledReportsService)}");

            _objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            _phoneSystem.Updated -= PhoneSystem_Updated;
            _phoneSystem.Deleted -= PhoneSystem_Deleted;

            // Deleting the job also removes every group trigger that points at it.
            await _scheduler.DeleteJob(JobIdentity, cancellationToken);
        }
    }
}
