/*
 * Sorts the Graph subscriptions returned by the subscription manager into buckets. It compares
 * each subscription's notification URL with this service's notification URI and path patterns, and
 * each subscription's resource with Graph resource patterns. Every bucket is keyed by the first
 * capture group of the notification URL. A later subscription with an existing key goes to the
 * duplicate list, which the job deletes. Subscriptions that match no pattern, or point at another
 * URI, end up in the unknown list.
 */
using System.Text.RegularExpressions;
using Integration.Microsoft365.Notifications;
using Microsoft.Extensions.Logging;

namespace Integration.Microsoft365.Synchronization
{
    public partial class Subscriptions
    {
        public Subscriptions(bool subscriptionSupported)
        {
            ContactSubscriptions = new Dictionary<string, MySubscription>();
            SharedContactSubscriptions = new Dictionary<string, MySubscription>();
            EventSubscriptions = new Dictionary<string, MySubscription>();
            UsersSubscription = new Dictionary<string, MySubscription>();
            AnyDuplicatedSubscriptions = new List<MySubscription>();
            UnknownSubscriptions = new List<MySubscription>();
            // Only carried along for consumers; the sorting below does not read it.
            Supported = subscriptionSupported;
        }
        public Dictionary<string, MySubscription> ContactSubscriptions { get; }
        public Dictionary<string, MySubscription> SharedContactSubscriptions { get; }
        public Dictionary<string, MySubscription> EventSubscriptions { get; }
        public Dictionary<string, MySubscription> UsersSubscription { get; }
        public List<MySubscription> AnyDuplicatedSubscriptions { get; }
        public List<MySubscription> UnknownSubscriptions { get; }
        public bool Supported { get; }

        /// <summary>
        /// Creates and puts subscriptions into container
        /// </summary>
        public static async Task<Subscriptions> CreateSubscriptionsAsync(
            ILogger logger,
            bool subscriptionSupported,
            IMicrosoft365SubscriptionManager subscriptionManager,
            CancellationToken token)
        {

            var myNotificationUri = subscriptionManager.GetNotificationsUri();
            // Every subscription from the manager is sorted, including ones whose notification URL
            // points somewhere else.
            var mySubs = await subscriptionManager.GetSubscriptionsAsync(token);
            
            var subscriptions = new Subscriptions(subscriptionSupported);
            
            // Separate out list of subscription
            foreach (var sub in mySubs)
            {
                //log subs
                var r = System.Text.Json.JsonSerializer.Serialize(sub);
                // Each subscription is logged as serialized JSON at information level.
                logger.LogInformation("{Message}", r);
                
                // Shared contacts must be checked first, because the personal pattern also matches
                // shared URLs. Example: ".../m365/shared/sales@x/contacts" would otherwise be
                // stored under the key "shared/sales@x" instead of "sales@x".
                if ((IsSubscriptionIdentified(myNotificationUri, sub, PbxSharedContactsRegex(), Office365SharedContactsRegex(),
                        subscriptions.SharedContactSubscriptions, subscriptions.AnyDuplicatedSubscriptions)) == true) continue;
                
                if ((IsSubscriptionIdentified(myNotificationUri, sub, PbxContactsRegex(), Office365ContactsRegex(),
                        subscriptions.ContactSubscriptions, subscriptions.AnyDuplicatedSubscriptions)) == true) continue;
                if ((IsSubscriptionIdentified(myNotificationUri, sub, PbxEventRegex(), Office365EventRegex(),
                        subscriptions.EventSubscriptions, subscriptions.AnyDuplicatedSubscriptions)) == true) continue;
                // The users pattern is unanchored and case-sensitive, so it matches "/users"
                // anywhere in the resource. The users bucket is keyed by subscription Id, not by a
                // URL capture.
                if (UsersRegex().IsMatch(sub.Resource) &&
                    sub.NotificationUrl.StartsWith(myNotificationUri, StringComparison.Ordinal))
                {
                    subscriptions.UsersSubscription.Add(sub.Id, sub);
                }
                else
                {
                    // This also catches subscriptions whose notification URL does not start with
                    // this service's URI.
                    subscriptions.UnknownSubscriptions.Add(sub);
                }
            }

            logger.LogInformation("Subscriptions: \n ContactSubscriptions found: {ContactSubscriptions} \n SharedContactSubscriptions found: {SharedContactSubscriptions} \n EventSubscriptions found: {EventSubscriptions} \n UnknownSubscriptions found: {UnknownSubscriptions} \n UsersSubscription found: {UsersSubscription} \n Duplicate Subscriptions found: {AnyDuplicatedSubscriptions}",
                subscriptions.ContactSubscriptions.Count, subscriptions.SharedContactSubscriptions.Count,
                subscriptions.EventSubscriptions.Count, subscriptions.UnknownSubscriptions.Count, subscriptions.UsersSubscription.Count, subscriptions.AnyDuplicatedSubscriptions.Count);

            return subscriptions;
        }

        private static bool IsSubscriptionIdentified(string _myNotificationUri, MySubscription sub,
            Regex pbxRegex, Regex office365regex,
            Dictionary<string, MySubscription> container, List<MySubscription> AnyDuplicatedSubscriptions)
        {
            // An ordinal prefix check, so subscriptions sent to another notification URI are never
            // claimed by any bucket.
            if (!sub.NotificationUrl.StartsWith(_myNotificationUri, StringComparison.Ordinal)) return false;
            var m = pbxRegex.Match(sub.NotificationUrl);
            var resourceMatch = office365regex.Match(sub.Resource);
            // Both the notification URL and the resource must match; a match on only one leaves
            // the subscription for the later checks.
            if (resourceMatch.Success && m.Success)
            {
                // The key is taken from the URL exactly as written, with no change of case.
                var key = m.Groups[1].Value;
                // The first subscription for a key wins, and any later one with the same key is
                // only recorded as a duplicate.
                if (!container.TryAdd(key, sub))
                    AnyDuplicatedSubscriptions.Add(sub);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// The greedy capture takes everything between "/m365/" and "/contacts", so
        /// "/m365/a/b/contacts" gives the key "a/b".
        /// </summary>
        [GeneratedRegex("/m365/(.*)/contacts$", RegexOptions.Compiled)]
        private static partial Regex PbxContactsRegex();

        [GeneratedRegex("^Users/(.*)/contacts$", RegexOptions.Compiled)]
        private static partial Regex Office365ContactsRegex();

        [GeneratedRegex("/m365/shared/(.*)/contacts$", RegexOptions.Compiled)]
        private static partial Regex PbxSharedContactsRegex();

        /// <summary>
        /// Same pattern as the personal contacts resource; the notification URL pattern alone
        /// separates shared from personal.
        /// </summary>
        [GeneratedRegex("^Users/(.*)/contacts$", RegexOptions.Compiled)]
        private static partial Regex Office365SharedContactsRegex();

        [GeneratedRegex("/m365/(.*)/calendar/events$", RegexOptions.Compiled)]
        private static partial Regex PbxEventRegex();

        [GeneratedRegex("^Users/(.*)/calendar/events$", RegexOptions.Compiled)]
        private static partial Regex Office365EventRegex();

        [GeneratedRegex("/users", RegexOptions.Compiled)]
        private static partial Regex UsersRegex();

    }
    
    

}
