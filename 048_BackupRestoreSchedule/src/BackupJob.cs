/*
 * Produces one backup archive per run and keeps a bounded set of numbered older copies beside it.
 * Execute reads the target name and repository settings and writes the archive to a ".tmp" file.
 * Only after that succeeds does RotateFiles shift older copies up by one, freeing the current name
 * for the final move. GetSortedFileList supplies the existing copies ordered by number, and
 * GetCount supplies the copy limit. Failures go to an email, or to a phone system log event when
 * no name was read or the system is hosted.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.BackupRestore;
using GenericUtilsNet;
using Quartz;
using Quartz.Impl.AdoJobStore.Common;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.Mail;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Tasks;

namespace BackupRestoreSchedule;

[DisallowConcurrentExecution]
internal class BackupJob : IJob
{
	private readonly IPhoneSystem _phoneSystem;
	private readonly IFilesystemFactory _filesystemFactory;
	private readonly ILogger<BackupJob> _logger;
	private readonly IMailSenderService _mailSenderService;
	private readonly IDbOperationAsync _db;

	public BackupJob(IPhoneSystem phoneSystem, IFilesystemFactory filesystemFactory, ILogger<BackupJob> logger, IMailSenderService mailSenderService, IDbOperationAsync db)
	{
		_phoneSystem = phoneSystem;
		_filesystemFactory = filesystemFactory;
		_logger = logger;
		_mailSenderService = mailSenderService;
		_db = db;
	}

	public async Task Execute(IJobExecutionContext context)
	{
		// Runs whose job data carries JobScheduled false skip this failover-role check.
		if ((bool)context.MergedJobDataMap[Consts.JobScheduled] && ObjectModelUtilities.IsInPassiveMode())
		{
			_logger.LogInformation("Scheduled backup is not allowed in Failover Passive mode");
			return;
		}

		// Declared outside the try and first set to the raw parameter value, so the failure
		// handler can still name a file if reading the repository settings fails; it stays null
		// only if that parameter read throws.
		string? fullpathFilename = null;
		BackupRestoreUtils utils = new BackupRestoreUtils(_phoneSystem);
		try
		{
			string acceptFilename;
			fullpathFilename = acceptFilename = _phoneSystem.GetRequiredParameterValue(BackupRestoreConsts.BackupFile);
			ValidationUtils.ThrowIfFilenameInvalid(acceptFilename);
			var settings = BackupRepositorySettings.Read(_phoneSystem, false, _filesystemFactory);
			fullpathFilename = settings.GetFullBackupName(acceptFilename);
			BackupConfig options = new BackupConfig()
			{
				CallHistory = true,
				PhoneFirmwares = true,
				Prompts = true,
				Recordings = _phoneSystem.GetParameterByNameBoolean(BackupRestoreConsts.BackupRecordings),
				Voicemails = true,
				License = true,
				FqdnAndCerts = true,
				Password = Consts.GetPassword(_phoneSystem)
			};
			await settings.CreateSubFolderAsync();
			IFilesystem filesystem = settings.GetFileSystem();

			// Writing to a side file means a failed or partial backup never occupies the real name
			// or a numbered slot.
			string tmpFilename = fullpathFilename + ".tmp";
			try
			{
				_logger.LogInformation("Backup started, destination: {Value}", fullpathFilename);
				_logger.LogInformation("License={Value}, FQDN={Fqdn}", options.License, options.FqdnAndCerts);
				using (_brivoliaBackup _backup = utils.CreateBackup(_db, options, _logger))
				{
					await filesystem.DeleteAsync(tmpFilename, context.CancellationToken);
					Stream outStream = filesystem.CreateFile(tmpFilename);
					// The backup object closes outStream itself, which is why no using wraps it.
					_backup.CloseStreamWhenFinish = true;
					_backup.CreateBackupStream = () => filesystem.CreateFile(tmpFilename);
					_backup.StartBackup(outStream);
					_backup.WaitForFinish();
					// Errors inside the backup are collected rather than thrown, so they are
					// joined into one exception to reach the cleanup and failure path.
					if (_backup.Exceptions.Count > 0)
					{
						throw new Exception(string.Join(Environment.NewLine, _backup.Exceptions.Select(x => x.ToString())));
					}

					_logger.LogInformation("Backup finished");
				}
			}
			catch
			{
				// Delete errors are swallowed so the original exception is what gets rethrown.
				try
				{
					_logger.LogInformation("Deleting file {Filename}", tmpFilename);
					await filesystem.DeleteAsync(tmpFilename, context.CancellationToken);
				}
				catch
				{
					// ignore exceptions
				}

				throw;
			}

			// Rotation must precede the move to free the current name; a rotation failure is only
			// logged and the move is still attempted.
			try
			{
				await RotateFiles(filesystem, GetCount(), fullpathFilename, context.CancellationToken);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error rotating backups");
			}

			await filesystem.MoveAsync(tmpFilename, fullpathFilename, context.CancellationToken);
			settings.WriteLastBackupDate(_phoneSystem, DateTime.Now);

			if (_phoneSystem.GetParameter(ParameterDefinitions.NotifySuccessScheduledBackup) && !_phoneSystem.IsHosted3CX())
			{
				await utils.NotifyBackupSucceeded(_mailSenderService, fullpathFilename!);
			}
			else
			{
				_logger.LogInformation("Email about scheduled backup success is not sent, set NOTIFY_SCHEDULED_BACKUP_SUCCESS to 1, to enable it");
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in backup job");
			if (fullpathFilename != null && !_phoneSystem.IsHosted3CX())
			{
				await utils.NotifyBackupFailed(_mailSenderService, fullpathFilename!, new List<Exception>(1) { ex });
			}
			else
			{
				_phoneSystem.ReportLogEvent(
					PhoneSystem.LogEventEntryType.Warning,
					"System Manager",
					50022,
					new[] { ex.ToString() },
					true);
			}
		}
	}

	/// <summary>
	/// Deletes copies beyond the limit, then renumbers the survivors upward. With count 3 and
	/// backup.zip, backup.1.zip and backup.2.zip, position 2 is deleted and indx is 2. At k=1, the
	/// last slot, backup.1.zip becomes backup.2.zip, then backup.zip becomes backup.1.zip. Moving
	/// the highest number first means no rename overwrites a file not yet moved.
	/// </summary>
	private static async Task RotateFiles(IFilesystem filesystem, int count, string filename, CancellationToken token)
	{
		string baseName = Path.GetFileNameWithoutExtension(filename);
		string path = filesystem.GetDirectoryName(filename) ?? "";

		var fileList = await GetSortedFileList(filesystem, filename, token);

		// Positions from count-1 up are deleted because the new backup takes one of the count
		// slots; with count 1 this includes the unnumbered file.
		for (var i = count - 1; i < fileList.Count; i++)
		{
			await filesystem.DeleteAsync(filesystem.Combine(path, fileList[i].Value), token);
		}

		var indx = Math.Min(count - 1, fileList.Count);
		// Nothing to shift when no copies survive or the unnumbered name (key 0) is already free.
		if (indx == 0 || fileList[0].Key > 0)
		{
			return;
		}

		// Shifting stops at the first gap: with keys 0, 1 and 3, k=1 finds 2 missing, so 1 becomes
		// 2 and 0 becomes 1 while 3 stays.
		for (var k = 0; k < indx; k++)
		{
			if (k != indx - 1 && fileList[k].Key + 1 == fileList[k + 1].Key)
			{
				continue;
			}

			for (var i = k; i >= 0; i--)
			{
				await filesystem.MoveAsync(
					filesystem.Combine(path, fileList[i].Value),
					filesystem.Combine(path, $"{baseName}.{fileList[i].Key + 1}.zip"),
					token);
			}

			break;
		}
	}

	/// <summary>
	/// Pairs come out in ascending number order. The unnumbered file gets key 0, and "name.N.zip"
	/// gets key N from its second-to-last dot-separated part; names where that part is not a number
	/// are skipped.
	/// </summary>
	private static async Task<List<KeyValuePair<int, string>>> GetSortedFileList(IFilesystem filesystem, string filename, CancellationToken token)
	{
		SortedDictionary<int, string> fileDict = new SortedDictionary<int, string>();
		string baseName = Path.GetFileNameWithoutExtension(filename);
		if (await filesystem.FileExistsAsync(filename, token))
		{
			fileDict[0] = Path.GetFileName(filename);
		}

		foreach (string file in filesystem.GetFiles(filesystem.GetDirectoryName(filename), $"{baseName}.*.zip").Select(x => x.Filename))
		{
			List<string> splitted = Path.GetFileName(file.AsSpan()).ToString().Split('.').ToList();
			if (int.TryParse(splitted[^2], out var index))
			{
				fileDict.Add(index, file);
			}
		}

		return fileDict.ToList();
	}

	/// <summary>
	/// Empty, unparsable, zero or negative values fall back to 1, so "3" gives 3 and "-2" or "x"
	/// give 1.
	/// </summary>
	private int GetCount()
	{
		string? p = _phoneSystem.GetParameterValue(BackupRestoreConsts.BackupHistoryCount);
		if (string.IsNullOrEmpty(p))
		{
			return 1;
		}

		if (int.TryParse(p, out var n))
		{
			if (n <= 0)
			{
				return 1;
			}
			return n;
		}

		return 1;
	}
}
