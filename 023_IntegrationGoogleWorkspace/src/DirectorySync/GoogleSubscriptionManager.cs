/*
 * Renews the directory users watch subscriptions under a newly rotated notification secret.
 * UpdateSubscriptionsAsync asks NotificationSecretDirectory to rotate. Inside the callback it
 * opens four web-hook channels, one each for add, update, delete and undelete, all sharing the new
 * secret as token and the same time to live. The rotation then keeps the previous secret valid for
 * the two-minute overlap, so notifications from older channels still pass.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;

using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.DirectorySync;

internal sealed class GoogleSubscriptionManager : IGoogleSubscriptionManager
{
	private readonly Func<DirectoryService> adminServiceProvider;
	private readonly IPhoneSystem phoneSystem;
	private readonly IGoogleConfigurationRepository configurationRepository;

	/// <summary>
	/// Added to each channel's lifetime and used as the grace period for the previous secret, so
	/// old and new channels overlap.
	/// </summary>
	private TimeSpan SubscriptionOverlapWindowDuration { get; } = TimeSpan.FromMinutes(2);

	public GoogleSubscriptionManager(
		IPhoneSystem phoneSystem, 
		Func<DirectoryService> adminServiceProvider,
		IGoogleConfigurationRepository configurationRepository
		)
	{
		this.phoneSystem = phoneSystem;
		this.configurationRepository = configurationRepository;
		this.adminServiceProvider = adminServiceProvider;

		// Clearing both stored hashes at construction means tokens from earlier channels fail
		// validation until the next rotation.
		NotificationSecretDirectory.DeleteSecrets(phoneSystem);
	}

	public async Task UpdateSubscriptionsAsync(TimeSpan subscriptionDuration, CancellationToken token)
	{
		// E.g. a 60-minute job interval gives 62 minutes, sent as a ttl of "3720" seconds.
		subscriptionDuration += SubscriptionOverlapWindowDuration;
		await NotificationSecretDirectory.RotateSecretsAsync(phoneSystem, SubscriptionOverlapWindowDuration, async notificationSecret =>
		{
			var address = GoogleWorkspaceUtils.GetNotificationsUri(phoneSystem, "goowork/directory");
			var ttl = ((int)subscriptionDuration.TotalSeconds).ToString();
			var adminService = adminServiceProvider();
			var channel1 = CreateNewChannel(address, notificationSecret,ttl);
			await Subscribe(
				adminService,
				channel1, 
				UsersResource.WatchRequest.EventEnum.Add, token);
			var channel2 = CreateNewChannel(address, notificationSecret,ttl);
			await Subscribe(
				adminService,
				channel2, UsersResource.WatchRequest.EventEnum.Update, token);
			var channel3 = CreateNewChannel(address, notificationSecret,ttl);
			await Subscribe(
				adminService,
				channel3, UsersResource.WatchRequest.EventEnum.Delete, token);
			var channel4 = CreateNewChannel(address, notificationSecret,ttl);
			await Subscribe(
				adminService,
				channel4, UsersResource.WatchRequest.EventEnum.Undelete, token);
		}, token);
	}

	private static Channel CreateNewChannel(string address, string token, string ttl)
	{
		return new Channel
		{
			Address = address,
			Type = "web_hook",
			Token = token,
			Id = GenericUtilsNet.SecurityUtils.GenerateRandomGuid(),
			Params__ = new Dictionary<string, string>
			{
				["ttl"] = ttl
			}
		};
	}

	private Task<Channel> Subscribe(DirectoryService adminService, Channel channel, UsersResource.WatchRequest.EventEnum eventType, CancellationToken cancellationToken)
	{
		var watchRequest = adminService.Users.Watch(channel);
		watchRequest.Customer = configurationRepository.Configuration.CustomerId;
		watchRequest.Event = eventType;
		return watchRequest.ExecuteAsync(cancellationToken);
	}
}
