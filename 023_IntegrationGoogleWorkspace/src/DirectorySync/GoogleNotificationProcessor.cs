/*
 * Validates incoming directory notifications and queues them on a dataflow block, turning each
 * into a change on the matching phone-system extension. Handle drops notifications when user sync
 * is disabled or the channel token fails the secret check, then posts them to the ActionBlock. The
 * block ignores sync events and waits 30 seconds for add, update and undelete. It then fetches the
 * user and hands it to a fresh synchronizer, while delete just disables the extension. Extensions
 * are found through a lookup keyed on their GW_CLIENT_ID property, and every handler works on a
 * disposable clone.
 */
using System.Threading.Tasks.Dataflow;

using Integration.Google.Configuration;
using Integration.Google.Workspace.UserSync;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Quartz.Util;

using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.DirectorySync;

internal sealed class GoogleNotificationProcessor : IGoogleNotificationProcessor, IDisposable
{
	public const string UserUnDeleteNotificationId = "undelete";
	public const string UserDeleteNotificationId = "delete";
	private const string UserUpdateNotificationId = "update";
	public const string UserAddNotificationId = "add";
	private const string UserSyncNotificationId = "sync";

	/// <summary>
	/// Shared by the add, update and undelete handlers and awaited through the injected
	/// TimeProvider rather than the system clock.
	/// </summary>
	internal static TimeSpan DelayBeforeLoadActualData { get; } = TimeSpan.FromSeconds(30);

	private readonly IGoogleDirectoryService directoryService;

	private readonly ActionBlock<Notification> userNotificationQueue;

	private readonly IPhoneSystem phoneSystem;
	private readonly TimeProvider timeProvider;
	private readonly Func<IGoogleUserSynchronizer> userSynchronizerProvider;
	private readonly IGoogleConfigurationRepository configurationRepository;
	private readonly ILogger<GoogleNotificationProcessor> logger;
	private readonly IOMLookup<string, Extension> lookupById;

	public GoogleNotificationProcessor(
		IPhoneSystem phoneSystem,
		TaskScheduler taskScheduler,
		IHostApplicationLifetime applicationLifetime,
		TimeProvider timeProvider,
		Func<IGoogleUserSynchronizer> userSynchronizerProvider,
		Func<IGoogleDirectoryService> directoryServiceProvider,
		IGoogleConfigurationRepository configurationRepository,
		ILogger<GoogleNotificationProcessor> logger)
	{
		this.phoneSystem = phoneSystem;
		this.timeProvider = timeProvider;
		this.userSynchronizerProvider = userSynchronizerProvider;
		this.configurationRepository = configurationRepository;
		this.logger = logger;

		this.directoryService = directoryServiceProvider();

		// Built once; a user id maps to the extensions whose GW_CLIENT_ID property equals it, and
		// only the first is used.
		lookupById = phoneSystem.CreateLookup<string, Extension>(
			phoneSystem.GetAll<Extension>, x => x.GetPropertyValue("GW_CLIENT_ID"));

		// Stopping the application cancels both the block and any pending delay or directory call
		// inside a handler.
		var cancellationToken = applicationLifetime.ApplicationStopping;

		// Default block options run handlers sequentially in posting order, so changes for one
		// user never race.
		userNotificationQueue = new ActionBlock<Notification>(async notification =>
		{
			try
			{
				if (notification.ResourseState == UserSyncNotificationId)
					return;

				if (notification.Body is null)
				{
					logger.LogWarning("can't find notification body");
					return;
				}

				var googleUserId = notification.Body.Id;

				logger.LogDebug("handle notification `{State}` for `{Email}`", notification.ResourseState, notification.Body.PrimaryEmail);

				switch (notification.ResourseState)
				{
					case UserUpdateNotificationId:
						await OnUpdateAsync(googleUserId, cancellationToken);
						break;

					case UserDeleteNotificationId:
						await OnDeleteAsync(googleUserId);
						break;

					case UserUnDeleteNotificationId:
						await OnUnDeleteAsync(googleUserId, cancellationToken);
						break;

					case UserAddNotificationId:
						await OnAddAsync(googleUserId, cancellationToken);
						break;
					default:
						break;
				}
			}
			catch (TaskCanceledException)
			{
				// A canceled handler, e.g. one in its delay at shutdown, is logged at information
				// level; all other failures are logged as warnings and the block keeps running.
				logger.LogInformation("Notification handling was canceled for `{Email}` in `{State}` state", notification.Body.PrimaryEmail!, notification.ResourseState);
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Handle notification");
			}
		}, new ExecutionDataflowBlockOptions
		{
			TaskScheduler = taskScheduler,
			CancellationToken = cancellationToken
		});
	}

	public void Dispose()
	{
		userNotificationQueue.Complete();
	}

	public void Handle(Notification notification)
	{
		if (!configurationRepository.Configuration.UserSyncConfiguration.IsEnabled)
			return;

		// The token must hash to the current or previous notification secret; otherwise the
		// notification is dropped without a log entry.
		if (!NotificationSecretDirectory.IsValidToken(phoneSystem, notification.ChannelToken))
			return;

		userNotificationQueue.Post(notification);
	}

	private async Task OnAddAsync(string userId, CancellationToken cancellationToken)
	{
		// Waiting data sync on google side before get actual data
		await Task.Delay(DelayBeforeLoadActualData, timeProvider, cancellationToken);

		var user = await Find(userId, cancellationToken);
		if (user is not null)
		{
			// A null extension is passed to the synchronizer as is.
			using var ext = GetMatchedExtension(userId);
			await Sync(user, ext, cancellationToken);
		}
	}

	private Task OnDeleteAsync(string userId)
	{
		// Deleting a user only disables and saves the extension; nothing is removed, and no
		// directory call or delay happens.
		using var ext = GetMatchedExtension(userId);
		if (ext is not null)
		{
			ext.Enabled = false;
			ext.Save();
		}

		return Task.CompletedTask;
	}

	private async Task OnUnDeleteAsync(string userId, CancellationToken cancellationToken)
	{
		// Waiting data sync on google side before get actual data
		await Task.Delay(DelayBeforeLoadActualData, timeProvider, cancellationToken);

		var user = await Find(userId, cancellationToken);
		if (user is not null)
		{
			using var ext = GetMatchedExtension(userId);
			await Sync(user, ext, cancellationToken);
		}
	}

	private async Task OnUpdateAsync(string userId, CancellationToken cancellationToken)
	{
		// Waiting data sync on google side before get actual data
		await Task.Delay(DelayBeforeLoadActualData, timeProvider, cancellationToken);

		var user = await Find(userId, cancellationToken);
		if (user is not null)
		{
			using var ext = GetMatchedExtension(userId);

			// Workaround on a problem when we cannot subscribe to "sync" event
			// Ignore "update" event for original user when original gmail assigned by alias
			if (ext is null)
				return;

			await Sync(user, ext, cancellationToken);
		}
	}

	private async Task<GoogleUser?> Find(string userId, CancellationToken cancellationToken)
	{
		var user = await directoryService.GetUserByUserIdAsync(userId, cancellationToken);
		if (user is null)
		{
			logger.LogWarning("Can't find the user, user-id:`{UserId}`", userId);
		}

		return user;
	}

	private async Task Sync(GoogleUser user, Extension? extension, CancellationToken cancellationToken)
	{
		var userSyncConfiguration = configurationRepository.Configuration.UserSyncConfiguration;
		// A new synchronizer is taken for every sync, with the configuration read at call time.
		var userSynchronizer = userSynchronizerProvider();
		await userSynchronizer.SyncUserAsync(userSyncConfiguration, user, extension, cancellationToken);
	}

	private Extension? GetMatchedExtension(string userId)
	{
		var extension = lookupById.Lookup(userId).FirstOrDefault();
		// Returns a clone of the first match or null; callers own and dispose it.
		return (Extension?)extension?.Clone();
	}
}
