/*
 * Lists, tests, updates and deletes change-notification subscriptions for user resources and
 * directory users, and builds the notification callback URI.
 */
using System.Collections.Immutable;

using Microsoft.Graph.Models;
namespace Integration.Microsoft365.Notifications;

public interface IMicrosoft365SubscriptionManager
{
    Task<List<MySubscription>> GetSubscriptionsAsync(CancellationToken token);
    Task TestSubscriptionAsync(CancellationToken token);
    ValueTask UpdateUserResourceSubscriptionAsync(string upn, string resource, MySubscription subscription, CancellationToken token, bool isSharedMailbox = false);
    Task UpdateAzureADUsersSubscriptionAsync(IEnumerable<MySubscription> subscriptionsDict, CancellationToken token);
    string GetNotificationsUri(string path = "");
    Task DeleteSubscriptionsAsync(IEnumerable<MySubscription> UsersSubscription, CancellationToken token);
}
