/*
 * Quartz job that renews the directory subscriptions for one job interval, but only when Google
 * Workspace is configured and user sync is enabled. DisallowConcurrentExecution keeps runs of this
 * job from overlapping.
 */
using Microsoft.Extensions.Logging;

using Quartz;

namespace Integration.Google.Workspace.DirectorySync;

/// <summary>
/// Synchronizes BRIVOLIA Extensions with Google Directory Users.
/// </summary>
[DisallowConcurrentExecution]
internal sealed class GoogleDirectorySyncJob(
	IGoogleSubscriptionManager subscriptionManager,
	IGoogleConfigurationRepository configurationRepository,
	ILogger<GoogleDirectorySyncJob> logger) : IJob
{
	public const string JOB_INTERVAL = "job-interval";

	public async Task Execute(IJobExecutionContext context)
	{
		var googleConfiguration = configurationRepository.Configuration;
		
		if (!GoogleWorkspaceUtils.IsConfigured(googleConfiguration))
			return;

		if (!googleConfiguration.UserSyncConfiguration.IsEnabled)
			return;

		double jobInterval;

		// The interval in minutes must be stored as a boxed double in the merged job data; any
		// other value, including a missing one, throws before renewal.
		var jobIntervalValue = context.MergedJobDataMap.Get(JOB_INTERVAL);

		if (jobIntervalValue is double jobIntervalDouble)
		{
			jobInterval = jobIntervalDouble;
		}
		else
		{
			throw new ArgumentNullException("JOB_INTERVAL");
		}

		try
		{
			TimeSpan subscriptionInterval = TimeSpan.FromMinutes(jobInterval);
			await subscriptionManager.UpdateSubscriptionsAsync(subscriptionInterval, context.CancellationToken);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error has been happen during subscription update");
		}
	}
}
