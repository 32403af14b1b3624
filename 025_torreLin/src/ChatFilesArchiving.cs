/*
 * Moves chat attachments from the local chat data folder to remote storage once a day, at a local
 * time of day kept as a count of seconds in CHAT_ARCHIVE_SECONDS. Every scheduled run first purges
 * chat messages older than the configured number of months. It then archives only if archiving is
 * enabled and the node is not in passive mode. Setting MANUAL_ARCHIVE_CHAT to 1 starts an
 * immediate run that archives every unarchived file whatever its age. The _inProgress flag allows
 * one archive run at a time. The storage's Archiving flag makes the purge step back off while
 * files are being moved.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Reports;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _torreLin;

class ChatFilesArchiving : IHostedService
{
	const string SubdirectoryNameDefault = "chats";

	readonly IDelayedTask _task;
	readonly IPhoneSystem _phoneSystem;
	readonly Func<RemoteStorageSubsystem, IRemoteStorageService> _remoteStorageServiceFactory;
	readonly ILogger<ChatFilesArchiving> _logger;
	readonly IDbOperationAsync _db;
	readonly ObjectModelManager.IObjectModelManager _objectModelManager;

	const string SubdirectoryNameParam = "CHAT_REMOTE_FOLDER";
	const string TimeOfStartParamName = "CHAT_ARCHIVE_SECONDS";
	const string EnabledParamName = "CHAT_REMOTE_ENABLE";
	const string ArchiveAfterDaysName = "CHAT_REMOTE_SCHEDULE";
	const string GetOldFilesQuery = @"select id_message, internal_file_name from chat_message where internal_file_name is not null and not file_archived";

	const string SetArchivedQuery = @"update chat_message set file_archived = true where id_message=ANY(:ids)";

	/// <summary>
	/// Cached root of the local chat files. It is built once by ChatFilesFolder and shared by all
	/// instances.
	/// </summary>
	static string _filesRootFolder;

	bool Enabled => _phoneSystem.GetParameterValue(EnabledParamName) == "1";

	TimeSpan MaxFileAge
	{
		get
		{
			// A missing or unparsable value gives 30 days. A negative value is clamped to 0, so
			// every unarchived file sent before now qualifies.
			var m = int.TryParse(_phoneSystem.GetParameterValue(ArchiveAfterDaysName), out var val) ? val : 30;
			if (m < 0)
			{
				m = 0;
			}
			return TimeSpan.FromDays(m);
		}
	}

	internal static string ChatFilesFolder
	{
		get
		{
			// The path is computed once. The directory check runs on every access, so the folder
			// is recreated if it has been removed.
			_filesRootFolder ??= Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat");
			if (!Directory.Exists(_filesRootFolder))
			{
				Directory.CreateDirectory(_filesRootFolder);
			}
			return _filesRootFolder;
		}
	}

	/// <summary>
	/// Set to 1 while an archive run holds it and 0 otherwise, swapped with Interlocked.Exchange.
	/// Every return after taking it must put it back to 0, or later runs are skipped.
	/// </summary>
	int _inProgress;

	public ChatFilesArchiving(
		CreateDelayedTask createDelayedTask,
		IPhoneSystem phoneSystem,
		Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory,
		ILogger<ChatFilesArchiving> logger,
		IDbOperationAsync db,
		ObjectModelManager.IObjectModelManager objectModelManager)
	{
		_objectModelManager = objectModelManager;
		_db = db;
		_phoneSystem = phoneSystem;
		_remoteStorageServiceFactory = remoteStorageServiceFactory;
		_logger = logger;
		// The delay is passed as a lambda, so CheckPeriod is read when the task asks for it rather
		// than once here. This lets a changed start time take effect on reschedule.
		_task = createDelayedTask(() => CheckPeriod,
			ArchiveJobAsync, "Chat files auto archiving", false);
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		try
		{
			_task.StartAsScheduled();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to start properly");
		}
		// The subscription happens even when starting the task failed and was only logged.
		_objectModelManager.ParameterChanged += PsParameterChanged;
		return Task.CompletedTask;
	}

	void Refresh()
	{
		// Blocks until the running schedule has stopped, then schedules again so the new start
		// time is used.
		_task.Stop().Wait();
		_task.StartAsScheduled();
	}

	void PsParameterChanged(NotificationEventArgs args, UpdateOperation op)
	{
		var param = (Parameter)args.ConfObject;

		if (param.Name == TimeOfStartParamName)
		{
			Refresh();
		}
		else if (param.Name == "MANUAL_ARCHIVE_CHAT" && param.Value == "1")
		{
			// Runs on the thread pool so the notification handler returns at once. ManualStart
			// puts the parameter back to 0.
			Task.Run(() => ManualStart(true));
		}
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_objectModelManager.ParameterChanged -= PsParameterChanged;
		return _task.Stop();
	}

	TimeSpan CheckPeriod
	{
		get
		{
			// With no valid offset, the current local time of day is stored as the start time and
			// the delay is zero. For example, at 10:00:00 the value 36000 is written.
			if (!int.TryParse(_phoneSystem.GetParameterValue(TimeOfStartParamName), out var offset))
			{
				var param = (int)DateTime.Now.TimeOfDay.TotalSeconds;
				_phoneSystem.SetParameter(TimeOfStartParamName, param.ToString());
				return TimeSpan.Zero;
			}

			// Gives the time left until today's start point. For example, with an offset of 7200
			// (02:00) at 03:00 the result is -1 h, and adding a day gives 23 h.
			var checkTime = DateTime.Now.Date.AddSeconds(offset) - DateTime.Now;
			if (checkTime < TimeSpan.Zero)
			{
				return checkTime.Add(TimeSpan.FromDays(1));
			}
			return checkTime;
		}
	}

	async Task ArchiveJobAsync(CancellationToken cancellationToken)
	{
		var location = _remoteStorageServiceFactory(RemoteStorageSubsystem.CHAT);

		// The purge runs before the enabled and passive-mode checks, so it happens even when
		// archiving is off.
		await PurgeOldChat(location);

		if (!Enabled)
		{
			_logger.LogInformation("Chat files archiving is disabled");
			return;
		}

		if (ObjectModelUtilities.IsInPassiveMode())
		{
			_logger.LogInformation("Chat files archiving skipped in failover passive mode");
			return;
		}

		await ManualStart(false, location);
	}

	async Task ManualStart(bool manualStart, IRemoteStorageService? location = null)
	{
		// Cleared on scheduled runs too, so a pending manual request is used up by whichever run
		// comes first.
		_phoneSystem.SetParameter("MANUAL_ARCHIVE_CHAT", "0");
		location ??= _remoteStorageServiceFactory(RemoteStorageSubsystem.CHAT);

		if (location == null || !location.IsConfigured())
		{
			_logger.LogInformation("Remote location is not configured");
			return;
		}

		// Exchange returns the previous value, so a result of 1 means another run already holds
		// the flag.
		if (Interlocked.Exchange(ref _inProgress, 1) == 1)
		{
			_logger.LogWarning("AutoArchiving is in progress already. Skip start");
			return;
		}

		// While this is true, PurgeOldChat postpones itself instead of deleting files that are
		// being copied.
		location.Archiving = true;

		try
		{
			var target = await location.OpenFolderAsync();

			if (target == null)
			{
				_logger.LogWarning("AutoArchiving: there is no remote subdirectory, keeping the files");
				location.Archiving = false;
				Interlocked.Exchange(ref _inProgress, 0);
				return;
			}

			NpgsqlParameter[]? parameterdData = null;
			// A scheduled run limits the query to messages older than MaxFileAge. A manual run takes
			// every unarchived file.
			var query = GetOldFilesQuery;
			if (!manualStart)
			{
				var before = DateTimeOffset.UtcNow - MaxFileAge;
				parameterdData = [new NpgsqlParameter<DateTimeOffset>("dt", before)];
				query += " and time_sent < :dt;";
			}
			else
			{
				query += ";";
			}
			// Keyed by internal file name because several messages can point to one file. All of their
			// ids are marked archived together.
			var files = new Dictionary<string, List<int>>();

			await _db.ExecuteReaderAsync(query, parameterdData, x =>
			{
				var fileName = (string)x["internal_file_name"];
				var messageId = (int)x["id_message"];
				if (!files.TryGetValue(fileName, out var messages))
				{
					files.Add(fileName, messages = []);
				}

				messages.Add(messageId);
				return Task.CompletedTask;
			});

			if (files.Count == 0)
			{
				_logger.LogInformation("There is no chat files to archive");
				location.Archiving = false;
				Interlocked.Exchange(ref _inProgress, 0);
				return;
			}

			_logger.LogInformation("Starting auto archiving of {FilesCount} chat files", files.Count);

			try
			{
				var ids = new List<int>();
				var copied = new List<string>();
				foreach (var file in files)
				{
					try
					{
						_logger.LogDebug("Moving file '{File}' to archive", file.Key);
						var localFilePath = Path.Combine(ChatFilesFolder, file.Key);
						// A file that is missing locally adds no ids, so its messages stay unarchived
						// and are selected again on the next run.
						if (File.Exists(localFilePath))
						{
							using (var localStream = File.OpenRead(localFilePath))
							using (var remoteFile = target.CreateFile(file.Key))
							{
								await remoteFile.CopyFromAsync(localStream);
								// Ids are added only after the copy has finished. A file that fails to
								// copy is neither marked nor deleted.
								ids.AddRange(file.Value);
							}
							// The file is deleted after the batch update below, once the local stream is closed.
							copied.Add(localFilePath);
							_logger.LogDebug("'{File}' has been successfully archived", file.Key);
						}
						else
						{
							_logger.LogWarning("Chat file '{File}' doesn't exist", file.Key);
						}
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Unknown exception");
					}
				}

				// One update marks every message whose file was copied. If nothing was copied, it runs
				// with an empty array and changes no rows.
				await _db.ExecuteScalarAsync(SetArchivedQuery, [new NpgsqlParameter<int[]>("ids", ids.ToArray())]);

				foreach (var localFilePath in copied)
				{
					try
					{
						File.Delete(localFilePath);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Can't delete file");
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unknown exception");
			}

			_phoneSystem.NotifyParameterUpdate("CHATS_USED_SPACE_TRIGGER"); // notifying to delete the cache
			_logger.LogInformation("Finished chat files auto archiving...");
		}
		finally
		{
			location.Archiving = false;
			Interlocked.Exchange(ref _inProgress, 0);
		}
	}

	/// <summary>
	/// Deletes messages older than PURGE_CHAT_OLDER_MONTHS, then removes conversations left with no
	/// messages, then deletes the attached local files and their previews. A file not found locally
	/// is treated as archived and is deleted from remote storage instead.
	/// </summary>
	async Task PurgeOldChat(IRemoteStorageService? location)
	{
		if (location is { Archiving: true })
		{
			_logger.LogInformation("Auto clean of chat is postponed because Auto Archiving is in progress");
			return;
		}
		try
		{
			// A missing, unparsable, zero or negative value turns purging off.
			var monthsToKeep = int.TryParse(_phoneSystem.GetParameterValue("PURGE_CHAT_OLDER_MONTHS"), out var val) ? val : 0;
			if (monthsToKeep <= 0)
			{
				_logger.LogInformation("Purging of old chat messages is disabled");
				return;
			}

			_logger.LogInformation("Purging chat messages older than {Months} months", monthsToKeep);

			var files = new HashSet<string>();
			// Counts every deleted row, including messages without a file. The HashSet keeps a
			// file shared by several messages only once.
			int messages = 0;
			// get file names
			await _db.ExecuteReaderAsync(
				$"delete from chat_message where (now()-time_sent) > make_interval(months => {monthsToKeep}) returning internal_file_name;",
				null,
				reader =>
				{
					if (reader["internal_file_name"] is string s)
					{
						files.Add(s);
					}
					++messages;
					return Task.CompletedTask;
				});

			_logger.LogInformation("{N} old chat messagese were deleted", messages);
			// Runs after the message delete, so conversations emptied by this purge are removed as
			// well.
			await _db.ExecuteScalarAsync("delete from chat_conversation where (select count(*) from chat_message where fkid_chat_conversation=id)=0;", null);

			var chatFolder = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat");
			if (!Directory.Exists(chatFolder))
			{
				return;
			}

			_logger.LogInformation("{FilesCount} chat files will be deleted", files.Count);
			var archived = new List<string>();
			foreach (var file in files)
			{
				try
				{
					var path = Path.Combine(chatFolder, file);
					if (File.Exists(path))
					{
						File.Delete(path);
					}
					else
					{
						archived.Add(file);
					}

					// The preview is removed whether or not the main file was found locally.
					path = Path.Combine(chatFolder, file + ".preview");
					if (File.Exists(path))
					{
						File.Delete(path);
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Can't delete file");
				}
			}

			if (archived.Count > 0)
			{
				if (location == null)
				{
					return;
				}

				var target = await location.OpenFolderAsync();

				if (target == null)
				{
					_logger.LogWarning("Archive storage is not properly configured");
					return;
				}

				_logger.LogInformation("{ArchivedCount} chat files will be deleted from remote storage", archived.Count);
				foreach (var file in archived)
				{
					// Each file's existence is checked first, so a file already gone from the
					// remote folder is skipped.
					if (await target.FileExistsAsync(file, CancellationToken.None))
					{
						await target.DeleteFileAsync(file, CancellationToken.None);
					}
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unknown exception");
		}
	}
}
