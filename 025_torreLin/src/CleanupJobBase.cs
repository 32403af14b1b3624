/*
 * Base for Quartz cleanup jobs that work on one remote storage subsystem. Execute skips in passive
 * mode. Otherwise it sets the storage's Archiving flag, reads the optional ManualJob flag from the
 * merged job data, and calls the subclass's Cleanup. Failures are logged, and the flag is always
 * reset in finally.
 */
using _BRIVOLIA.Filesystem;
using ExtensionUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;

namespace _torreLin;

abstract class CleanupJobBase : IJob
{
	Func<RemoteStorageSubsystem, IRemoteStorageService> _RemoteStorageServiceFactory;
	RemoteStorageSubsystem _Subsystem;
	ILogger _Logger;

	protected abstract Task Cleanup(IRemoteStorageService storage, bool manual, CancellationToken cancellationToken = default);

	protected CleanupJobBase(Func<RemoteStorageSubsystem, IRemoteStorageService> RemoteStorageServiceFactory, RemoteStorageSubsystem Subsystem, ILogger Logger)
	{
		_RemoteStorageServiceFactory = RemoteStorageServiceFactory;
		_Subsystem = Subsystem;
		_Logger = Logger;
	}

	public async Task Execute(IJobExecutionContext context)
	{
		if (ObjectModelUtilities.IsInPassiveMode())
			return;

		_Logger.LogInformation("Starting");
		var location = _RemoteStorageServiceFactory(_Subsystem);
		location.Archiving = true;
		try
		{
			// A missing ManualJob entry, or one that is not a bool, counts as a scheduled run.
			var manual = (context.MergedJobDataMap["ManualJob"] is bool bl) && bl;
			await Cleanup(location, manual, context.CancellationToken);
		}
		catch (Exception ex)
		{
			_Logger.LogError(ex, "Cleanup job failed");
		}
		finally
		{
			location.Archiving = false;
			_Logger.LogInformation("Finished");
		}
	}
}
