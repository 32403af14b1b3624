/*
 * Sets up three durable Quartz jobs that clean up fax, voicemail and call recordings, and keeps
 * their triggers in step with phone-system parameters. On start it clears the archiving flag for
 * every remote-storage subsystem and registers each job. It gives fax and voicemail a daily
 * trigger and picks the recording schedule from two parameters. A parameter handler then either
 * rebuilds the recording trigger or fires a job at once when a manual-archive parameter is set to
 * "1". The Triggers map holds the one live trigger per job, so a reschedule can unschedule the old
 * trigger first.
 */
using _BRIVOLIA.Filesystem;

using ExtensionUtils;

using GenericUtilsNet;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Util;

using System.Collections.Concurrent;

using SOLLAVEX.Configuration;

namespace _torreLin
{
    public class RemoteArchiveSchedulerService : IHostedService
    {
        private IPhoneSystem PhoneSystem;
        private IScheduler Scheduler;
        private ILogger<RemoteArchiveSchedulerService> Logger;

        public RemoteArchiveSchedulerService(IPhoneSystem PhoneSystem,
                                             IScheduler Scheduler,
                                             ILogger<RemoteArchiveSchedulerService> Logger)
        {
            this.PhoneSystem = PhoneSystem;
            this.Scheduler = Scheduler;
            this.Logger = Logger;
            // All three keys use the class name as their Quartz group, so they are distinct from
            // keys with the same names in other groups.
            RecordingJobKey = new JobKey("RecordingCleanup", nameof(RemoteArchiveSchedulerService));
            VoicemailJobKey = new JobKey("VoicemailCleanup", nameof(RemoteArchiveSchedulerService));
            FaxJobKey = new JobKey("FaxCleanup", nameof(RemoteArchiveSchedulerService));
            Triggers = [];
        }
        /// <summary>
        /// Key put in the JobDataMap with value true by TriggerNow, so a manual run carries a
        /// marker that scheduled fires lack.
        /// </summary>
        public const string ManualJob = nameof(ManualJob);

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Reset archiving status flags
            RemoteStorageService.SetArchiving(PhoneSystem, RemoteStorageSubsystem.REC, false);
            RemoteStorageService.SetArchiving(PhoneSystem, RemoteStorageSubsystem.FAX, false);
            RemoteStorageService.SetArchiving(PhoneSystem, RemoteStorageSubsystem.VMAIL, false);
            RemoteStorageService.SetArchiving(PhoneSystem, RemoteStorageSubsystem.Other, false);

            // Fax cleanup
            await AddJob<FaxCleanup>(FaxJobKey);
            // A period of 0 means a 24-hour repeat, so fax cleanup first runs one minute after
            // start and then daily; voicemail starts a minute later, staggering the two.
            await Reschedule(FaxJobKey, 1, 0);

            // Voicemail cleanup
            await AddJob<VoicemailCleanup>(VoicemailJobKey);
            await Reschedule(VoicemailJobKey, 2, 0);

            // Recording cleanup
            await AddJob<RecordingCleanup>(RecordingJobKey);
            await RescheduleRecordings();

            // The handler is attached only after all jobs and triggers exist, so a parameter event
            // cannot act on a job that is not yet added; Inserted is handled too, so creating a
            // parameter row counts the same as changing it.
            PhoneSystem.Inserted += PhoneSystem_Updated;
            PhoneSystem.Updated += PhoneSystem_Updated;
        }

        private static readonly IntParameterObj
            RecordingScheduleDays = new("REC_REMOTE_SCHEDULE", "Days", 7);
        private static readonly IntParameterObj
            RecordingImmediateSchedule = new("REC_IMMEDIATE_SCHEDULE", "Minutes", 1);

        /// <summary>
        /// Only detaches the parameter handlers; the jobs and their triggers stay registered in the
        /// scheduler.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            PhoneSystem.Inserted -= PhoneSystem_Updated;
            PhoneSystem.Updated -= PhoneSystem_Updated;
            return Task.CompletedTask;
        }
        private readonly JobKey
            RecordingJobKey,
            VoicemailJobKey,
            FaxJobKey;

        /// <summary>
        /// Maps each job key to its current trigger key, so Reschedule can find and unschedule the
        /// previous trigger and each job keeps at most one trigger from this class.
        /// </summary>
        private readonly ConcurrentDictionary<JobKey, TriggerKey> Triggers;

        private async Task AddJob<T>(JobKey jobKey) where T : IJob
        {
            // Durable storage keeps the job in the scheduler while it has no trigger, as between
            // unscheduling and rescheduling; DisallowConcurrentExecution keeps a manual run and a
            // scheduled fire of the same job from overlapping.
            IJobDetail job = JobBuilder.Create<T>()
                .WithIdentity(jobKey)
                .StoreDurably()
                .DisallowConcurrentExecution()
                .Build();
            // With replace set to false, Quartz raises an error instead of overwriting a job
            // already stored under this key.
            await Scheduler.AddJob(job, false);
        }

        private async Task Reschedule(JobKey jobKey, int minutesDelay, int minutesPeriod = 0)
        {
            if (Triggers.TryRemove(jobKey, out var triggerKey))
            {
                // Remove existing schedule
                await Scheduler.UnscheduleJob(triggerKey);
            }

            var trigger = TriggerBuilder.Create()
                .ForJob(jobKey)
                .StartAt(DateTimeOffset.Now.AddMinutes(minutesDelay))
                .WithSimpleSchedule(sched =>
                {
                    // A zero period gives a daily repeat that fires at once after a missed fire;
                    // any other value repeats every minutesPeriod minutes and catches up missed
                    // fires. For example, delay 2 with period 0 first fires two minutes from now,
                    // then every 24 hours.
                    if (minutesPeriod == 0)
                        sched.WithIntervalInHours(24)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionFireNow();
                    else
                        sched.WithIntervalInMinutes(minutesPeriod)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionIgnoreMisfires();
                })
                .Build();

            // The trigger is scheduled only if this call took the map slot, so two overlapping
            // reschedules of one job do not both schedule.
            if (Triggers.TryAdd(jobKey, trigger.Key))
            {
                await Scheduler.ScheduleJob(trigger);
            }
        }

        /// <summary>
        /// A nonzero day count gives recordings the daily trigger, starting in five minutes; the
        /// number itself only chooses the branch. At zero, the job repeats every
        /// REC_IMMEDIATE_SCHEDULE minutes starting now. A value of 1 runs it each minute, and a
        /// value of 0 falls back to daily.
        /// </summary>
        private async Task RescheduleRecordings()
        {
            var paramDays = PhoneSystem.GetParameter(RecordingScheduleDays);
            if (paramDays != 0)
                await Reschedule(RecordingJobKey, minutesDelay: 5);
            else
            {
                var paramMinutes = PhoneSystem.GetParameter(RecordingImmediateSchedule);
                await Reschedule(RecordingJobKey, minutesDelay: 0, minutesPeriod: paramMinutes);
            }
        }

        /// <summary>
        /// Runs on a fire-and-forget task, so exceptions are caught and logged here instead of
        /// going unobserved.
        /// </summary>
        private async Task TriggerNow(JobKey jobKey)
        {
            try
            {
                Logger.LogInformation("{Name} trigger", jobKey.Name);
                await Scheduler.TriggerJob(jobKey, new JobDataMap { { ManualJob, true } });
                Logger.LogInformation("{Name} finished", jobKey.Name);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "{Name}", jobKey.Name);
            }
        }

        /// <summary>
        /// Ignores every entity except parameters. A change to either recording schedule parameter
        /// rebuilds the recording trigger. Other parameters matter only when their value is "1",
        /// and then a matching manual-archive parameter fires its job once.
        /// </summary>
        private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
        {
            if (e.EntityName != "PARAMETER" || e.ConfObject is not Parameter param)
                return;
            if (param.Name == RecordingScheduleDays.Name || param.Name == RecordingImmediateSchedule.Name)
            {
                _ = Task.Run(RescheduleRecordings);
            }
            else if (param.Value == "1")
            {
                if (param.Name == ParameterDefinitions.ManualArchiveRec.Name)
                {
                    Task.Run(() => TriggerNow(RecordingJobKey));
                }
                else if (param.Name == ParameterDefinitions.ManualArchiveMail.Name)
                {
                    Task.Run(() => TriggerNow(VoicemailJobKey));
                }
                else if (param.Name == ParameterDefinitions.ManualArchiveFax.Name)
                {
                    Task.Run(() => TriggerNow(FaxJobKey));
                }
            }
        }
    }
}
