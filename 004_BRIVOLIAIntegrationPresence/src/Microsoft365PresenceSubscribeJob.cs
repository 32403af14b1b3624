/*
 * Quartz job that keeps exactly one Microsoft Graph subscription to presence changes for
 * synchronized users. It takes the configuration from the trigger data and checks that sync is
 * enabled. It then intersects the configured Azure user IDs with those in the directory and builds
 * a filter resource from at most 650 of them. Next it looks for an existing presence subscription.
 * That subscription is recreated if its resource, notification URL or certificate changed, created
 * if there is none, and otherwise extended when it expires within SubscriptionLeaseTime.
 * DisallowConcurrentExecution keeps two runs from racing on the same create and delete calls.
 */
using _BRIVOLIA.Integration.Presence;
using Graph.Access.Configuration;
using Integration.Microsoft365;
using Integration.Microsoft365.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Quartz;
using QuareZa;

namespace _BRIVOLIA.Integration.Presence;


[DisallowConcurrentExecution]
public class Microsoft365PresenceSubscribeJob(
    IMicrosoft365Presence presenceService,
    SOLLAVEX.Configuration.IPhoneSystem phoneSystem,
    IRichNotificationsService richNotificationsService,
    ILogger<Microsoft365PresenceSubscribeJob> logger,
    TimeProvider timeProvider,
    IMicrosoft365DirectoryReader directoryReader,
    IMicrosoft365SubscriptionManager subscriptionManager,
    IMicrosoft365SubscriptionSecretManager secretManager,
    ILicenseService licenseService,
    IPresenceUsersLookup extensionByAzureLookup) : IJob
{
    public const string JobDataConfig = "CONFIG";
    /// <summary>
    /// Only the first 650 IDs in the set's enumeration order go into the filter, and the rest get
    /// no subscription.
    /// </summary>
    const int MaxUserPerBucket = 650;
    /// <summary>
    /// Also used by the service as the trigger's repeat interval.
    /// </summary>
    public static readonly TimeSpan SubscriptionLeaseTime = TimeSpan.FromMinutes(30);

    readonly IMicrosoft365Presence presenceService = presenceService;
    readonly SOLLAVEX.Configuration.IPhoneSystem phoneSystem = phoneSystem;
    readonly IRichNotificationsService richNotificationsService = richNotificationsService;
    readonly ILogger<Microsoft365PresenceSubscribeJob> logger = logger;
    readonly TimeProvider timeProvider = timeProvider;
    readonly IMicrosoft365DirectoryReader directoryReader = directoryReader;
    readonly IMicrosoft365SubscriptionManager subscriptionManager = subscriptionManager;
    readonly IMicrosoft365SubscriptionSecretManager secretManager = secretManager;
    readonly ILicenseService licenseService = licenseService;
    readonly IPresenceUsersLookup extensionByAzureLookup = extensionByAzureLookup;

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var token = context.CancellationToken;

            // A missing or wrongly typed configuration, or disabled sync, ends the run without
            // logging.
            if (!context.MergedJobDataMap.TryGetValue(JobDataConfig, out var data) ||
                data is not Microsoft365Configuration config ||
                !Microsoft365PresenceUtils.IsPresenceSyncEnabled(config, licenseService, phoneSystem))
                return;

            var azureIds = extensionByAzureLookup.GetAzureIdList().ToHashSet();

            var configuredIdsCount = azureIds.Count;
            if (configuredIdsCount == 0)
            {
                logger.LogDebug("No synchronized extensions with license found");
                return;
            }

            var users = await directoryReader.GetAzureUserIds(token);
            // Drops configured IDs not found in the directory. Example: 10 configured and 8 in the
            // directory logs 2 invalid IDs.
            azureIds.IntersectWith(users);

            var intersectedCount = azureIds.Count;

            if (configuredIdsCount != intersectedCount)
                logger.LogDebug("Found invalid ids in configuration {InvalidIds}", configuredIdsCount - intersectedCount);

            if (intersectedCount == 0)
            {
                logger.LogDebug("No existing users to subscribe found");
                return;
            }

            // Example: IDs a and b give "/communications/presences?$filter=id in ('a','b')".
            // Because this exact string is compared with the existing subscription's Resource, any
            // change in the IDs or their order forces a recreate.
            var filter = "/communications/presences?$filter=id in (" + string.Join(',', azureIds.Take(MaxUserPerBucket).Select(id => "'" + id + "'")) + ")";


            using var client = presenceService.CreateClient();
            var sub = await GetFirstPresenceSubscription(client, token);

            var now = timeProvider.GetUtcNow();
            // New and extended subscriptions both last one hour from now.
            var expiration = now.Add(TimeSpan.FromHours(1));

            // needDelete forces a recreate even when resource and URL match.
            var (encryptionCertificateId, encryptionCertificateValue, needDelete) = richNotificationsService.GetEncryptionCertificate();
            var updatedSub = new Subscription
            {
                IncludeResourceData = true,
                EncryptionCertificateId = encryptionCertificateId,
                EncryptionCertificate = encryptionCertificateValue,
                ChangeType = "updated",
                NotificationUrl = subscriptionManager.GetNotificationsUri("/m365/presence"),
                ClientState = secretManager.GetClientHash(Microsoft365PresenceUtils.PresenceUpn),
                ExpirationDateTime = expiration,
                Resource = filter,
            };

            if (sub is not null && ((sub.Resource != updatedSub.Resource || sub.NotificationUrl != updatedSub.NotificationUrl) || needDelete))
            {
                await client.Subscriptions[sub.Id].DeleteAsync(cancellationToken: token);
                sub = null;
            }

            if (sub is null)
            {
                await client.Subscriptions.PostAsync(updatedSub, cancellationToken: token);
                // A newly created subscription needs no renewal in this run.
                return;
            }

            // Renews only when expiry falls within the lease time. Example: expiring in 20 minutes
            // gives now+30 ≥ expiry, so it is patched to now+1 hour. Expiring in 50 minutes is
            // left as it is.
            if (now + SubscriptionLeaseTime >= sub.ExpirationDateTime)
                await client.Subscriptions[sub.Id].PatchAsync(new Subscription { ExpirationDateTime = expiration }, cancellationToken: token);
        }
        catch (Exception e)
        {
            // Only the message is logged and the exception does not propagate, so the next trigger
            // fire simply tries again.
            logger.LogWarning("Subscribe job failed: {Message}", e.Message);
        }
    }

    /// <summary>
    /// Walks every page of subscriptions and returns the first whose resource starts with the
    /// presence path, compared case-insensitively. Returns null when there is none.
    /// </summary>
    static async Task<Subscription?> GetFirstPresenceSubscription(GraphServiceClient client, CancellationToken token)
    {
        var subscriptions = await client.Subscriptions.GetAsync(cancellationToken: token);
        Subscription? presenceSubscription = null;

        if (subscriptions is not null)
        {
            await PageIterator<Subscription, SubscriptionCollectionResponse>
                .CreatePageIterator(client, subscriptions, subscription =>
                {
                    if (subscription.Resource?.StartsWith("/communications/presences", StringComparison.OrdinalIgnoreCase) == true)
                        presenceSubscription = subscription;

                    // Returning false stops the iterator as soon as a match is found.
                    return presenceSubscription is null;
                })
                .IterateAsync(token);
        }

        return presenceSubscription;
    }
}
