/*
 * Runs a recurring cleanup job as a hosted service. The delayed task built in the constructor
 * calls DoWork on an interval taken from a phone-system parameter. DoWork starts a database purge
 * of old meeting sessions, trims the instance log folder and the global backup folder, then awaits
 * the purge. The removal helpers set the shared _deleted flag, which DoWork resets at the start of
 * each run and checks at the end to decide whether to report a system event. Settings are re-read
 * from parameters on each use, and a change to the check interval restarts the task at once.
 */
using _torreLin.ObjectModelManager;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace _torreLin.OtherTasks;

internal class LogBackups : IHostedService
{
	private const string KeepBackupLogs = "MAINTENANCE_KEEP_LOGS";
	private const string KeepLogsDays = "MAINTENANCE_KEEP_DAYS";
	private const string BinLogsMaxFiles = "MAINTENANCE_CMBINLOG_MAXFILES";
	private const string LogCheckInterval = "MAINTENANCE_CHECK_INTERVAL";
	private readonly IDelayedTask _task;
	private readonly string LogFolder;
	/// <summary>
	/// Set by SafeRemoveFile and SafeRemoveDir only when something was actually deleted; DoWork
	/// resets it at the start of each run.
	/// </summary>
	private bool _deleted;
	private readonly IPhoneSystem _phoneSystem;
	private readonly IDbOperationAsync _db;
	private readonly ILogger<LogBackups> logger;
	private readonly IObjectModelManager objectModelManager;

	/// <summary>
	/// Older binary logs are moved into dated subfolders here, and the whole folder is removed when
	/// keeping backups is disabled.
	/// </summary>
	private string BackupFolder => Path.Combine(LogFolder, "Backup");

	public LogBackups(ApplicationConfiguration applicationConfiguration, CreateDelayedTask createDelayedTask, IPhoneSystem phoneSystem,
		IObjectModelManager objectModelManager, IDbOperationAsync db, ILogger<LogBackups> logger)
	{
		LogFolder = applicationConfiguration.LogFolder;
		_db = db;
		this.logger = logger;
		_phoneSystem = phoneSystem;
		this.objectModelManager = objectModelManager;
		// The interval is passed as a lambda, so the check-interval parameter is read each time
		// the delegate runs rather than fixed here.
		_task = createDelayedTask(() => TimeSpan.FromMinutes(CheckInterval), DoWork, "Delete expired data", true);
	}

	private bool IsEnabled()
	{
		// Only "1" or a case-insensitive "true" enables keeping backups; a missing parameter
		// becomes an empty string and so counts as disabled.
		string parameterValue = _phoneSystem.GetParameterValue(KeepBackupLogs) ?? "";
		return parameterValue.Equals("1") || parameterValue.Equals("true", StringComparison.OrdinalIgnoreCase);
	}

	private int KeepDays()
	{
		// A missing or non-numeric value gives 3 days, and numeric values are raised to at least
		// 1, so "0" and "-5" both give 1.
		if (!int.TryParse(_phoneSystem.GetParameterValue(KeepLogsDays), out var result))
		{
			return 3;
		}
		return Math.Max(result, 1);
	}

	private int MaxBinLogFiles()
	{
		// Defaults to 2 files when the value can't be parsed, and never goes below 1.
		if (!int.TryParse(_phoneSystem.GetParameterValue(BinLogsMaxFiles), out var result))
		{
			return 2;
		}
		return Math.Max(1, result);
	}

	private int CheckInterval
	{
		get
		{
			// Value is in minutes and defaults to 60 when the parameter is missing or not a
			// number.
			if (!int.TryParse(_phoneSystem.GetParameterValue(LogCheckInterval), out var result))
			{
				return 60;
			}
			return result;
		}
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		logger.LogInformation("LogBackup maintenance is initializing...");
		TaskToString();
		// The first run is delayed 20 seconds, and later runs follow CheckInterval.
		_task.StartAfter(TimeSpan.FromSeconds(20.0));
		// The handler is detached in StopAsync, so the subscription lasts only while the service
		// runs.
		objectModelManager.ParameterChanged += ParameterChanged;
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		objectModelManager.ParameterChanged -= ParameterChanged;
		return _task.Stop();
	}

	private void ParameterChanged(NotificationEventArgs args, UpdateOperation op)
	{
		// Only a change to the check interval restarts the task, and the stop is waited on
		// synchronously before the restart. Other settings need no action because each run reads
		// them again.
		if ((args.ConfObject as Parameter).Name == LogCheckInterval)
		{
			_task.Stop().Wait();
			_task.StartNow();
			TaskToString();
		}
	}

	private void TaskToString()
	{
		if (logger.IsEnabled(LogLevel.Information))
		{
			logger.LogInformation("LogBackup maintenance settings:");
			logger.LogInformation("Keep backup is {Value}", IsEnabled() ? "enabled" : "disabled");
			logger.LogInformation("Keep days: {Value}", KeepDays());
			logger.LogInformation("MaxBinLogFiles: {Value}", MaxBinLogFiles());
			logger.LogInformation("CheckInterval: {Value} minutes", CheckInterval);
		}
	}

	/// <summary>
	/// Creates dest if needed before moving. Errors, such as a file of the same name already in
	/// dest, are logged and swallowed, so one failure doesn't stop the batch.
	/// </summary>
	private void SafeMoveFile(FileInfo fi, string dest)
	{
		try
		{
			if (fi.Exists)
			{
				if (!Directory.Exists(dest))
				{
					Directory.CreateDirectory(dest);
				}
				logger.LogInformation("File '{Filename}' will be moved to {To}", fi.FullName, dest);
				fi.MoveTo(Path.Combine(dest, fi.Name));
			}
		}
		catch (Exception ex)
		{
			LoggerNet.Log.Error("Can not move file {0}, Exception: {1}", fi.FullName, ex);
		}
	}

	/// <summary>
	/// Returns true when the file is gone or was never there, and false only when deletion threw.
	/// Callers queue files that return false for a retry after the phone system purges binary logs.
	/// </summary>
	private bool SafeRemoveFile(FileInfo fi)
	{
		try
		{
			if (fi.Exists)
			{
				logger.LogInformation("File '{Filename}' will be deleted", fi.FullName);
				fi.Delete();
				_deleted = true;
			}
			return true;
		}
		catch (Exception ex)
		{
			LoggerNet.Log.Error("Can not delete file {0}, Exception: {1}", fi.FullName, ex);
			return false;
		}
	}

	/// <summary>
	/// If a recursive delete fails with UnauthorizedAccessException, the top-level files are
	/// deleted one by one and the recursive delete is tried once more. GetFiles doesn't descend
	/// into subfolders, so that second attempt can still fail, which is only logged.
	/// </summary>
	private void SafeRemoveDir(DirectoryInfo di)
	{
		try
		{
			if (di.Exists)
			{
				logger.LogInformation("Folder '{FolderName}' will be deleted", di.FullName);
				di.Delete(recursive: true);
				_deleted = true;
			}
		}
		catch (UnauthorizedAccessException)
		{
			logger.LogInformation("Can not delete folder. Folder contains readonly or opened files - starting to delete them...");
			FileInfo[] files = di.GetFiles();
			foreach (FileInfo fi in files)
			{
				SafeRemoveFile(fi);
			}
			try
			{
				if (di.Exists)
				{
					di.Delete(recursive: true);
					logger.LogInformation("Folder '{FolderName}' was deleted successfully.", di.FullName);
					_deleted = true;
				}
			}
			catch (Exception ex)
			{
				logger.LogInformation(ex, "Can not delete folder {FolderName}", di.FullName);
			}
		}
		catch (Exception ex)
		{
			logger.LogInformation(ex, "Can not delete folder {FolderName}", di.FullName);
		}
	}

	private async Task DoWork(CancellationToken cancellationToken)
	{
		logger.LogInformation("LogBackup maintenance action has been started...");
		_deleted = false;
		// The meeting-session delete is started first so the database work runs alongside the file
		// cleanup. It is awaited before _deleted is checked.
		Task task = DeleteOldMeetingSessions();
		DeleteInstanceLogs();
		DeleteGlobalLogs();
		await task;
		// Only file and folder removals set _deleted, so the meeting-session delete alone never
		// triggers the event.
		if (_deleted)
		{
			_phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "System Manager", 10025, new string[1] { "" }, false);
		}
		logger.LogInformation("LogBackup maintenance action is finished.");
	}

	private Task DeleteOldMeetingSessions()
	{
		try
		{
			// Default is 90 days. A non-numeric value makes TryParse yield 0, which the check
			// below turns into 90, so "abc" and "0" both give 90, while "30" deletes rows older
			// than 30 days.
			int.TryParse(_phoneSystem.GetParameterValue("MEETINGSESSION_DELETE_AFTER") ?? "90", out var result);
			if (result < 1)
			{
				result = 90;
			}
			// Exceptions thrown before the task exists are caught below. A fault of the returned
			// task surfaces instead at the await in DoWork.
			return _db.ExecuteScalarAsync(string.Format("delete from meetingsession where time_stamp < (now() - interval '{0} days');", result), null, null);
		}
		catch (Exception exception)
		{
			LoggerNet.Log.Exception(exception);
			return Task.CompletedTask;
		}
	}

	private void DeleteGlobalLogs()
	{
		try
		{
			// The global backup folder is three levels above LogFolder, under Data/Logs/Backup,
			// and the method does nothing when that folder is absent.
			string globalBackupFolder = Path.Combine(Path.GetFullPath(Path.Combine(LogFolder, "..", "..", "..")), "Data", "Logs", "Backup");
			if (!Directory.Exists(globalBackupFolder))
			{
				return;
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(globalBackupFolder);
			if (!IsEnabled())
			{
				// With backups disabled, every subfolder is removed whatever its name.
				DirectoryInfo[] directories = directoryInfo.GetDirectories();
				foreach (DirectoryInfo di in directories)
				{
					SafeRemoveDir(di);
				}
			}
			else
			{
				int keepDays = KeepDays();
				if (keepDays < 0)
				{
					logger.LogInformation("Cleaning old global logs task is disabled");
					return;
				}
				logger.LogInformation("Cleaning old global logs task has been started...");
				DateTime now = DateTime.Now;
				TimeSpan value = TimeSpan.FromDays(keepDays);
				DateTime dateTime = now - value;
				// The cutoff is the date KeepDays ago, written as yyyyMMdd and read as an integer,
				// so folder names compare in date order. With KeepDays 3, the folder for exactly
				// three days ago is kept because the test below is strict.
				int minValue = int.Parse(dateTime.ToString("yyyyMMdd"));
				DirectoryInfo[] dayFolders = directoryInfo.GetDirectories("????????").OrderBy((DirectoryInfo x) => x.Name).ToArray();
				foreach (DirectoryInfo dayFolder in dayFolders)
				{
					// Names that don't parse as integers are logged and left in place.
					if (!int.TryParse(dayFolder.Name, out var result))
					{
						logger.LogInformation("{FolderName} directory was skipped.", dayFolder.Name);
					}
					else if (result < minValue)
					{
						SafeRemoveDir(dayFolder);
					}
				}
				logger.LogInformation("Cleaning old global logs task has been finished");
			}
		}
		catch (Exception exception)
		{
			LoggerNet.Log.Exception(exception);
		}
	}

	private void DeleteInstanceLogs()
	{
		try
		{
			// Records whether anything was removed or moved this run; it decides whether the
			// nothing-to-backup message is logged below.
			bool cleaned = false;
			DateTime dateTime = DateTime.Now - new TimeSpan(KeepDays(), 0, 0, 0);
			int minValue = int.Parse(dateTime.ToString("yyyyMMdd"));
			bool keepBackups = IsEnabled();
			if (!keepBackups)
			{
				cleaned = true;
				SafeRemoveDir(new DirectoryInfo(BackupFolder));
			}
			else
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(BackupFolder);
				DirectoryInfo[] dayFolders = (from x in directoryInfo.GetDirectories("????????")
					orderby x.Name
					select x).ToArray();
				foreach (DirectoryInfo dayFolder in dayFolders)
				{
					if (!int.TryParse(dayFolder.Name, out var result))
					{
						logger.LogInformation("{FolderName} directory was skipped.", dayFolder.Name);
					}
					else if (result < minValue)
					{
						cleaned = true;
						SafeRemoveDir(dayFolder);
					}
				}
			}
			DirectoryInfo logDirectory = new DirectoryInfo(LogFolder);
			// Name order is used as age order: the first entries are the ones deleted or moved
			// below.
			List<FileInfo> binLogs = (from x in logDirectory.GetFiles("BRIVOLIAPhoneSystem-*.blrec")
				orderby x.Name
				select x).ToList();
			if (binLogs.Count == 0)
			{
				logger.LogWarning("blrec files not found. PBX is stopped?");
				return;
			}
			// Counts files still in the log folder. It drops on every delete attempt, including
			// failed ones, but not on moves.
			int filesLeft = binLogs.Count;
			int maxFiles = MaxBinLogFiles();
			logger.LogInformation("{Count} blrec file(s) was found", filesLeft);
			List<FileInfo> failedDeletes = new List<FileInfo>();
			if (!keepBackups)
			{
				// With backups disabled, only the last MaxBinLogFiles by name stay. With 5 files
				// and a limit of 2, the first 3 are deleted, and any that fail go into failedDeletes for a
				// retry.
				for (int j = 0; j < binLogs.Count - maxFiles; j++)
				{
					cleaned = true;
					if (!SafeRemoveFile(binLogs[j]))
					{
						failedDeletes.Add(binLogs[j]);
					}
					filesLeft--;
				}
			}
			else
			{
				// Iterates over a copy because matching files are removed from binLogs inside the
				// loop.
				FileInfo[] binLogsCopy = binLogs.ToArray();
				foreach (FileInfo fileInfo in binLogsCopy)
				{
					// The eight characters from index 15 of the name are read as a yyyyMMdd value.
					// Files older than the cutoff are deleted and dropped from binLogs, so the move
					// loop sees only the rest.
					if (int.TryParse(fileInfo.Name.AsSpan(15, 8), out var dateValue) && dateValue < minValue)
					{
						cleaned = true;
						if (!SafeRemoveFile(fileInfo))
						{
							failedDeletes.Add(fileInfo);
						}
						binLogs.Remove(fileInfo);
						filesLeft--;
					}
				}
				// Of the files left, all but the last MaxBinLogFiles are moved into a Backup
				// subfolder named after their date part. With 4 left and a limit of 2, the first 2
				// are moved.
				for (int k = 0; k < binLogs.Count - maxFiles; k++)
				{
					string dirName = binLogs[k].Name.Substring(15, 8);
					string dest = Path.Combine(BackupFolder, dirName);
					SafeMoveFile(binLogs[k], dest);
					cleaned = true;
				}
			}
			if (!cleaned)
			{
				logger.LogInformation("There is nothing to backup (no logs for move/delete).");
				return;
			}
			// If every delete succeeded and files remain, the phone system isn't asked to purge.
			// It is asked when all files were deleted or when some couldn't be.
			if (failedDeletes.Count == 0 && filesLeft != 0)
			{
				return;
			}
			logger.LogInformation("Setting PURGE_BINARY_LOG to 1");
			_phoneSystem.SetParameter("PURGE_BINARY_LOG", "1");
			if (failedDeletes.Count == 0)
			{
				return;
			}
			// Polls up to 20 times, one second apart, for the phone system to set the parameter
			// back to "0". The failed deletes are then retried whether or not it did.
			for (int l = 0; l < 20; l++)
			{
				if (_phoneSystem.GetParameterValue("PURGE_BINARY_LOG") == "0")
				{
					logger.LogInformation("PBX has finished to purge blrec");
					break;
				}
				Thread.Sleep(1000);
			}
			foreach (FileInfo fi in failedDeletes)
			{
				SafeRemoveFile(fi);
			}
		}
		catch (Exception exception)
		{
			LoggerNet.Log.Exception(exception);
		}
	}
}
