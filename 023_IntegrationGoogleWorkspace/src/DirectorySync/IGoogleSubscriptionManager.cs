namespace Integration.Google.Workspace.DirectorySync;

/// <summary>
/// Represents a notification subscription manager.
/// </summary>
public interface IGoogleSubscriptionManager
{
    /// <summary>
    /// Updates the subscriptions.
    /// </summary>
    /// <param name="subscriptionDuration">The subscription duration.</param>
    /// <param name="token">The cancellation token.</param>
    Task UpdateSubscriptionsAsync(TimeSpan subscriptionDuration, CancellationToken token);
}
