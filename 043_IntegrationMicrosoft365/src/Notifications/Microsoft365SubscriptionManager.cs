/*
 * Creates, renews, lists and deletes Microsoft Graph change-notification subscriptions whose
 * callback URLs point back at the phone system's external HTTPS root. Callers fetch the existing
 * subscriptions with GetSubscriptionsAsync and pass the relevant ones to the directory-users or
 * per-user resource update methods. Both of those funnel into UpdateSubscription. It replaces a
 * subscription whose URL or change types no longer match, creates a two-day subscription signed
 * with the per-user client hash when none remains, and extends one that is close to expiry. Errors
 * are logged instead of thrown, except in the connectivity test.
 */
#region

using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using SOLLAVEX.Configuration;
using NotificationUrl = System.String;
using SubscriptionId = System.String;
using Upn = System.String;

#endregion

namespace Integration.Microsoft365.Notifications;

internal class Microsoft365SubscriptionManager : IMicrosoft365SubscriptionManager
{
    /// <summary>
    /// Lifetime given to every new or renewed subscription, counted from the moment of the call.
    /// </summary>
    private static readonly TimeSpan SubscriptionExpirationTime = TimeSpan.FromDays(2);

    /// <summary>
    /// Renewal threshold: a subscription whose expiry falls before now plus one day is patched to
    /// now plus two days. For example, one expiring in 20 hours is extended, while one expiring in
    /// 30 hours is left untouched.
    /// </summary>
    private static readonly TimeSpan SubscriptionRenewTime = TimeSpan.FromDays(1);

    private readonly IPhoneSystem _phoneSystem;
    private readonly GraphServiceClient _client;
    private readonly IMicrosoft365SubscriptionSecretManager _secretManager;

    private readonly ILogger<Microsoft365SubscriptionManager> _logger;

    public Microsoft365SubscriptionManager(IPhoneSystem phoneSystem, GraphServiceClient client, IMicrosoft365SubscriptionSecretManager secretManager,
        ILogger<Microsoft365SubscriptionManager> logger)
    {
        _phoneSystem = phoneSystem;
        _client = client;
        _secretManager = secretManager;
        _logger = logger;
    }

    /// <summary>
    /// Takes the required WEB_ROOT_EXT_SEC value as the base and replaces its path with the given
    /// one. The port is replaced only when ALTERNATE_HTTPS_EXT_PORT parses as an integer, so an
    /// empty or non-numeric value keeps the base URL's own port.
    /// </summary>
    public string GetNotificationsUri(string path = "")
    {
        UriBuilder builder = new(_phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC"));

        if (int.TryParse(_phoneSystem.GetParameterValue("ALTERNATE_HTTPS_EXT_PORT"), out var port))
            builder.Port = port;

        builder.Path = path;

        return builder.ToString();
    }

    /// <summary>
    /// Exceptions from Graph are not caught here and reach the caller, so a rejected or unreachable
    /// endpoint surfaces as a thrown error. The probe carries no client state and lives at most one
    /// day.
    /// </summary>
    public async Task TestSubscriptionAsync(CancellationToken token)
    {
        // If subscription is created, it means that the notification URI is correct and working.
        var subscription = await _client.Subscriptions.PostAsync(
            new Subscription
            {
                ChangeType = "updated,deleted",
                NotificationUrl = GetNotificationsUri("/m365/notifications"),
                ExpirationDateTime = DateTimeOffset.UtcNow.AddDays(1),
                Resource = "/users"
            },
            cancellationToken: token);

        // Deleted at once so the probe leaves no live subscription behind.
        if (subscription is not null)
            await _client.Subscriptions[subscription.Id].DeleteAsync(cancellationToken: token);
    }

    /// <summary>
    /// Walks every result page and copies each subscription into a MySubscription. On cancellation
    /// or any error, the list gathered so far is returned, possibly empty, and nothing is thrown.
    /// </summary>
    public async Task<List<MySubscription>> GetSubscriptionsAsync(CancellationToken token)
    {
        var subscriptions = new List<MySubscription>();

        try
        {
            // Get all subscriptions
            var subscriptionCollectionResponse = await _client.Subscriptions.GetAsync(cancellationToken: token);
            if (subscriptionCollectionResponse is not null)
            {
                // Create page iterator to enable looping through subscriptions
                var pageIterator = PageIterator<Subscription, SubscriptionCollectionResponse?>.CreatePageIterator(_client, subscriptionCollectionResponse,
                    sub =>
                    {
                        subscriptions.Add(new MySubscription(sub.Id, sub.Resource, sub.ExpirationDateTime, sub.NotificationUrl, sub.ChangeType));
                        // Returning true tells the page iterator to continue with the next item.
                        return true;
                    });

                // Page through subscriptions until the end is reached
                await pageIterator.IterateAsync(token);
            }
        }
        catch (TaskCanceledException)
        {
            // ignored
        }
        catch (Exception e)
        {
            _logger.LogError("Error while GetSubscriptionsAsync: {Message}", e.Message);
        }

        return subscriptions;
    }

    /// <summary>
    /// Each delete runs through AsyncParallelForEach, with 10 passed as its last argument.
    /// Cancellation is swallowed and other errors are logged per resource, so one failed delete
    /// does not stop the rest.
    /// </summary>
    public async Task DeleteSubscriptionsAsync(IEnumerable<MySubscription> subscriptions, CancellationToken token)
    {
        await subscriptions.AsyncParallelForEach(async subscr =>
        {
            try
            {
                await _client.Subscriptions[subscr.Id].DeleteAsync(cancellationToken: token);
            }
            catch (TaskCanceledException)
            {
                // ignored
            }
            catch (Exception e)
            {
                _logger.LogError("Error when deleting subscriptions for resource {Resource}: {Message}", subscr.Resource, e.Message);
            }
        }, 10);
    }

    /// <summary>
    /// Keeps a single /users subscription. The one with the latest expiry survives, every other one
    /// is deleted, and the survivor goes through UpdateSubscription. With an empty input the
    /// survivor is null, so a new subscription is created.
    /// </summary>
    public async Task UpdateAzureADUsersSubscriptionAsync(IEnumerable<MySubscription> subscriptionsDict, CancellationToken token)
    {
        // The directory-wide subscription belongs to no user, so this fixed value is what
        // GetClientHash signs its client state with.
        Upn upn = "nowhere@company.example";

        try
        {
            // Most of the times there should be one because with the selected renew period

            var latestSubscription = subscriptionsDict.OrderByDescending(i => i.ExpirationDateTime).FirstOrDefault();

            // But possible if something goes wrong
            foreach (var x in subscriptionsDict.Where(s => s != latestSubscription))
                try
                {
                    // A failed delete is only logged, and the loop moves on to the next surplus
                    // subscription.
                    await _client.Subscriptions[x.Id].DeleteAsync(cancellationToken: token);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error when deleting AD users subscription: {Message}", e.Message);
                }

            NotificationUrl notificationUrl = GetNotificationsUri("/m365/users");
            var changeType = "updated,deleted";
            await UpdateSubscription(latestSubscription, changeType, notificationUrl, "/users", upn, token);
        }
        catch (Exception e)
        {
            _logger.LogError("Error renew Azure AD users subscription: {Message}", e.Message);
        }
    }

    /// <summary>
    /// Lowercasing the UPN first keeps the callback path, the Graph resource path and the client
    /// hash consistent, whatever case the caller used. Shared mailboxes get a separate
    /// /m365/shared/ callback prefix.
    /// </summary>
    public async ValueTask UpdateUserResourceSubscriptionAsync(Upn upn, string resource, MySubscription? subscription, CancellationToken token,
        bool isSharedMailbox = false)
    {
        upn = upn.ToLowerInvariant();

        try
        {
            var changeType = "created,updated,deleted";
            var notificationUrl = GetNotificationsUri(isSharedMailbox ? $"/m365/shared/{upn}/{resource}" : $"/m365/{upn}/{resource}");

            await UpdateSubscription(subscription, changeType, notificationUrl, $"Users/{upn}/{resource}", upn, token);
        }
        catch (Exception e)
        {
            _logger.LogError("Error create or renew {Resource} subscription {Upn}: {Message}", resource, upn, e.Message);
        }
    }

    /// <summary>
    /// Renewal PATCH errors are not caught in this method; they propagate to the calling method's
    /// catch block.
    /// </summary>
    private async Task UpdateSubscription(MySubscription? subscription, string changeTypeExpected, NotificationUrl notificationsUrl, string resource, Upn upn,
        CancellationToken token)
    {
        _logger.LogInformation("Notification update ask for resource. \n resource: {Resource} \n notificationsUrl: {NotificationsUrl}", resource,
            notificationsUrl);

        var now = DateTimeOffset.UtcNow;

        // A mismatch in URL or change types is not patched in place. The old subscription is
        // deleted, ignoring errors, and treated as absent.
        if (subscription is not null)
            if (subscription.NotificationUrl != notificationsUrl || subscription.ChangeType != changeTypeExpected)
            {
                // Notification url should be untouched but it's possible that the user has changed the configuration
                try
                {
                    await _client.Subscriptions[subscription.Id]
                        .DeleteAsync(cancellationToken: token);
                }
                catch (Exception)
                {
                    // ignore
                }

                // Clearing the reference sends control into the create branch below.
                subscription = null;
            }

        if (subscription is null)
        {
            try
            {
                DateTimeOffset expirationTime = now.Add(SubscriptionExpirationTime);

                // ClientState carries the hash for this UPN, so incoming notifications can be
                // checked by recomputing it with IsValidSecret.
                await _client.Subscriptions.PostAsync(
                    new Subscription
                    {
                        ChangeType = changeTypeExpected,
                        NotificationUrl = notificationsUrl,
                        ExpirationDateTime = expirationTime,
                        Resource = resource,
                        ClientState = _secretManager.GetClientHash(upn)
                    }, cancellationToken: token);
            }
            catch (Exception e)
            {
                _logger.LogError(
                    "Error while Microsoft365SubscriptionManager.UpdateSubscription " +
                    "Create subscription for resource: {Resource} " +
                    "changeTypeExpected: {ChangeTypeExpected} " +
                    "Exception: {Message}",
                    resource, changeTypeExpected, e.Message);
            }
        }
        else if (subscription.ExpirationDateTime < now.Add(SubscriptionRenewTime))
        {
            // It's time to renew it

            DateTimeOffset expirationTime = now.Add(SubscriptionExpirationTime);

            // Only the expiry is changed; resource, URL and change types stay as they were.
            await _client.Subscriptions[subscription.Id]
                .PatchAsync(new Subscription { ExpirationDateTime = expirationTime }, cancellationToken: token);
        }
    }
}

/// <summary>
/// Flat copy of the subscription fields this manager compares. Every field is nullable, like the
/// SDK model it is built from.
/// </summary>
public record MySubscription(
    SubscriptionId? Id,
    string? Resource,
    DateTimeOffset? ExpirationDateTime,
    NotificationUrl? NotificationUrl,
    string? ChangeType
);
