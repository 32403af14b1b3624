/*
 * Runs a restore by launching a separate restore utility and waiting for it to exit. The
 * constructor picks the utility path by operating system. Execute builds the command line from job
 * data and parameters and applies the failover rules to scheduled runs. StartProcess starts the
 * utility and blocks until it exits. Errors are logged and never rethrown, so Quartz always sees
 * the run as completed.
 */
using System.Diagnostics;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.AdoJobStore.Common;
using System;
using System.Runtime.InteropServices;
using SOLLAVEX.Configuration;

namespace BackupRestoreSchedule;

[DisallowConcurrentExecution]
internal class RestoreJob : IJob
{
	private readonly string _restoreCmdPath;
	private readonly IPhoneSystem _phoneSystem;
	private readonly ApplicationConfiguration applicationConfiguration;
	private readonly ILogger<RestoreJob> logger;

	public RestoreJob(IPhoneSystem phoneSystem, ApplicationConfiguration applicationConfiguration, ILogger<RestoreJob> logger)
	{
		_phoneSystem = phoneSystem;
		this.applicationConfiguration = applicationConfiguration;
		this.logger = logger;
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			_restoreCmdPath = "/usr/sbin/BRIVOLIARestoreCmd";
		}
		else
		{
			string directory = Path.GetDirectoryName(GetType().Assembly.Location) ?? throw new Exception("No directory found");
			_restoreCmdPath = Path.Combine(directory, "RestoreCmd.exe");
		}
	}

	public Task Execute(IJobExecutionContext context)
	{
		try
		{
			var root = _phoneSystem;

			// Immediate runs carry the file name in job data; cron runs do not, so the RestoreFile
			// parameter is read and must be set.
			if (!context.MergedJobDataMap.TryGetValue(Consts.RestoreFilename, out var restoreFilename))
			{
				restoreFilename = root.GetParameterByNameThrowIfNotSet(_BRIVOLIA.BackupRestore.Helpers.BackupRestoreConsts.RestoreFile);
			}

			bool failoverFlag = false;
			// Only scheduled runs read the failover flag and are refused in active mode; immediate
			// runs never pass -failover.
			if ((bool)context.MergedJobDataMap[Consts.JobScheduled])
			{
				failoverFlag = root.GetParameterByNameBoolean(Consts.RestoreFailoverMode);
				if (ObjectModelUtilities.IsInActiveMode())
				{
					logger.LogInformation("Scheduled restore is not allowed in Failover Active mode");
					return Task.CompletedTask;
				}
			}

			string? password = Consts.GetPassword(root);

			string logfile = Path.Combine(applicationConfiguration.LogFolder, "RestoreCmd.log");
			// Embedded double quotes are doubled, so a file named a"b.zip is passed as -f
			// "a""b.zip".
			string cmdArgs = $"-l \"{logfile}\" -f \"{restoreFilename?.ToString()?.Replace("\"", "\"\"")}\" {(failoverFlag ? "-failover" : "")}";
			// logArgs mirrors cmdArgs but masks the password, keeping it out of the log.
			string logArgs = cmdArgs;
			if (!string.IsNullOrEmpty(password))
			{
				cmdArgs += $" -pwd=\"{password.Replace("\"", "\"\"")}\"";
				logArgs += " -pwd=\"***\"";
			}

			logger.LogInformation("Command line arguments for restorecmd: {Data}", logArgs);

			StartProcess(_restoreCmdPath, cmdArgs, logArgs);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error in restore job");
		}
		return Task.CompletedTask;
	}

	private void StartProcess(string prc, string args, string logArgs)
	{
		try
		{
			logger.LogInformation("Starting restore utility \"{Value} {Args}\"", prc, logArgs);
			ProcessStartInfo processStartInfo = new ProcessStartInfo(prc, args);
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				processStartInfo.UseShellExecute = true;
			}

			using Process process = Process.Start(processStartInfo) ?? throw new Exception("Process.Start returned null");
			// The synchronous wait holds the scheduler thread for the whole restore, and
			// DisallowConcurrentExecution makes a second restore wait until then.
			process.WaitForExit();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "StartProcess");
		}
	}
}
