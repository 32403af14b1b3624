/*
 * Keeps Quartz triggers in step with phone system configuration parameters. StartAsync registers
 * the backup and restore jobs and maps each watched parameter name to a handler. It then
 * subscribes to insert, update and delete notifications and applies the current values once.
 * Schedule parameters become cron triggers that replace any earlier trigger of the same name. The
 * restore-now parameter fires the restore job at once and is cleared so it acts only once.
 */
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.Filesystem;
using Quartz;
using Quartz.Impl.AdoJobStore.Common;
using SOLLAVEX.Configuration;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GenericUtilsNet;
using ExtensionUtils;

namespace BackupRestoreSchedule
{
	public class BackupRestoreScheduleService : IHostedService
	{
		private readonly IScheduler _scheduler;
		private readonly IPhoneSystem _phoneSystem;
		private readonly ILogger<BackupRestoreScheduleService> _logger;
		private readonly Dictionary<string, Func<string, Task>> _scheduleParams;
		private readonly JobKey RestoreJobKey;
		private readonly JobKey BackupJobKey;

		public BackupRestoreScheduleService(IScheduler scheduler, IPhoneSystem phoneSystem, ILogger<BackupRestoreScheduleService> logger)
		{
			_scheduler = scheduler;
			_phoneSystem = phoneSystem;
			_logger = logger;
			_scheduleParams = new Dictionary<string, Func<string, Task>>();

			RestoreJobKey = new JobKey("RestoreJob", "BackupRestoreScheduleService");
			BackupJobKey = new JobKey("BackupJob", "BackupRestoreScheduleService");
		}

		private async Task ScheduleJobNow(string value, JobKey jobKey, string triggerIdentity, string paramName)
		{
			try
			{
				// An empty value means no request, so the cleared value is ignored if it comes
				// back through an update.
				if (string.IsNullOrEmpty(value))
				{
					return;
				}

				// Clearing before firing keeps the startup pass over current values from repeating
				// the restore.
				string? nextRestore = _phoneSystem.GetParameterValue(paramName);
				if (nextRestore != null)
				{
					_phoneSystem.SetParameter(paramName, string.Empty);
				}

				_logger.LogInformation("Schedule immediate job for trigger '{Value}'", triggerIdentity);
				// The file name and JobScheduled false go with the run, so RestoreJob restores
				// that file and skips its active-mode check.
				await _scheduler.TriggerJob(jobKey, new JobDataMap()
				{
					{Consts.RestoreFilename, value},
					{Consts.JobScheduled, false}
				});
			}
			catch (Exception ex)
			{
				_logger.LogError("{ErrorMessage}", ex.Message);
			}
		}

		/// <summary>
		/// "0 30 2 * * 0" becomes "0 30 2 * * 1", and a last field of 7 also gives 1. Other field
		/// counts and non-numeric last fields such as "MON" or "1-5" are returned unchanged.
		/// </summary>
		internal static string CronToQuartzSimpleConverter(string unixCron)
		{
			var parts = unixCron.Split(" ");
			if (parts.Length == 6 && int.TryParse(parts[5], out var day))
			{
				// convert unix style day of week '5' (Friday) to Quartz style '6'. After the point arithmetic
				// Quartz and Unix Cron formats are equivalent
				return string.Join(" ", parts.Take(5).Concat(new[] { (day % 7 + 1).ToString() }));
			}

			return unixCron;
		}

		private async Task ScheduleCronJob(string? cron, JobKey jobKey, string triggerIdentity)
		{
			try
			{
				TriggerKey triggerKey = new TriggerKey(triggerIdentity);
				_logger.LogInformation("Schedule cron job for trigger '{Data}' with schedule '{Value}'", triggerKey, cron);
				// Removing the old trigger first means a changed value replaces the schedule,
				// while an empty or invalid one leaves none.
				await _scheduler.UnscheduleJob(triggerKey);

				if (string.IsNullOrEmpty(cron))
				{
					_logger.LogInformation("Cron expression is not specified, schedule disabled");
					return;
				}
				cron = CronToQuartzSimpleConverter(cron);

				if (!ValidationUtils.IsCronExpressionAllowed(cron))
				{
					_logger.LogError("Sorry, cron expression '{Value}' is invalid, schedule disabled", cron);
					return;
				}

				// JobScheduled true in the trigger data reaches the job through MergedJobDataMap
				// and enables its failover-role checks.
				var trigger = TriggerBuilder.Create()
					.WithCronSchedule(cron, x =>
					{
						// Fire times missed while the scheduler could not run are dropped, not run
						// late.
						x.WithMisfireHandlingInstructionDoNothing();
					})
					.ForJob(jobKey)
					.WithIdentity(triggerKey)
					.UsingJobData(Consts.JobScheduled, true)
					.Build();

				await _scheduler.ScheduleJob(trigger);
			}
			catch (Exception ex)
			{
				_logger.LogError("{ErrorMessage}", ex.Message);
			}
		}

		public async Task StartAsync(CancellationToken cancellationToken)
		{
			// StoreDurably keeps each job registered without any trigger, so triggers added later
			// can refer to it by key.
			var backupJob = JobBuilder.Create<BackupJob>()
				.WithIdentity(BackupJobKey)
				.StoreDurably()
				.Build();
			await _scheduler.AddJob(backupJob, false, cancellationToken);

			var restoreJob = JobBuilder.Create<RestoreJob>()
				.WithIdentity(RestoreJobKey)
				.StoreDurably()
				.Build();
			await _scheduler.AddJob(restoreJob, false, cancellationToken);

			// To add new callback on the ring, add string param identifier and handling function
			_scheduleParams.Add(BackupRestoreConsts.RestoreFileNow,
				x => ScheduleJobNow(x, RestoreJobKey, Consts.RestoreTriggerNow, BackupRestoreConsts.RestoreFileNow));
			_scheduleParams.Add(BackupRestoreConsts.BackupSchedule,
				x => ScheduleCronJob(x, BackupJobKey, Consts.BackupTrigger));
			_scheduleParams.Add(BackupRestoreConsts.RestoreSchedule,
				x => ScheduleCronJob(x, RestoreJobKey, Consts.RestoreTrigger));

			_phoneSystem.Inserted += Root_Updated;
			_phoneSystem.Updated += Root_Updated;
			_phoneSystem.Deleted += Root_Deleted;
			await ProcessCurrentParameterValues();
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_phoneSystem.Inserted -= Root_Updated;
			_phoneSystem.Updated -= Root_Updated;
			_phoneSystem.Deleted -= Root_Deleted;
			return Task.CompletedTask;
		}

		private async Task ProcessCurrentParameterValues()
		{
			foreach (var pair in _scheduleParams)
			{
				// A missing parameter is passed as "", which leaves that schedule disabled.
				await pair.Value(_phoneSystem.GetParameterValue(pair.Key) ?? "");
			}
		}

		private void Root_Updated(object sender, NotificationEventArgs args)
		{
			if (args.ConfObject is Parameter x && _scheduleParams.TryGetValue(x.Name, out var func))
			{
				// The returned Task is not awaited; each handler catches and logs its own errors.
				func(x.Value!);
			}
		}

		private void Root_Deleted(object sender, NotificationEventArgs args)
		{
			if (args.ConfObject is Parameter x && _scheduleParams.TryGetValue(x.Name, out var func))
			{
				// Deleting a schedule parameter removes its trigger; deleting the restore-now
				// parameter does nothing, since empty is ignored.
				func(string.Empty);
			}
		}
	}
}
