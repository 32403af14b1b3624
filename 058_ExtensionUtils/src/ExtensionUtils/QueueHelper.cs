/*
 * Creates a tenant queue with fixed defaults: ALLOW_LAN_ONLY set to 1, an alert ID built from the
 * number, and a 30-second ring timeout.
 */
using SOLLAVEX.Configuration;
namespace ExtensionUtils;

public static class QueueHelper
{
    /// <summary>
    /// Creates a standard <see cref="Queue" /> for <paramref name="tenant"/> with a rigng timeout of 30s.
    /// </summary>
    /// <param name="newDn">New <see cref="Queue" /> name.</param>
    /// <param name="tenant">Tenant.</param>
    /// <returns><see cref="Queue" />.</returns>
    public static Queue CreateQueue(string newDn, Tenant tenant)
    {
        var queue = tenant.CreateQueue(newDn);
        queue.SetProperty("ALLOW_LAN_ONLY", "1");
        // For newDn "800" the alert ID is "q800". Nothing here saves the queue.
        queue.SetProperty("ALERT_ID", "q" + newDn);
        queue.RingTimeout = 30;
        return queue;
    }
}
