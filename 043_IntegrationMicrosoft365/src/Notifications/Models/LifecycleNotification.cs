/*
 * Maps one lifecycle notification from JSON: the subscription and tenant it concerns, the
 * subscription's expiry, the client state to verify and the lifecycle event name.
 */
#region

using System.Text.Json.Serialization;

#endregion

namespace Integration.Microsoft365.Notifications.Models;

public class LifecycleNotification
{
    [JsonPropertyName("subscriptionId")] public string? SubscriptionId { get; set; }

    /// <summary>
    /// Not nullable, so a missing field deserializes to default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("subscriptionExpirationDateTime")] public DateTimeOffset SubscriptionExpirationDateTime { get; set; }

    [JsonPropertyName("tenantId")] public string? TenantId { get; set; }

    [JsonPropertyName("clientState")] public string? ClientState { get; set; }

    [JsonPropertyName("lifecycleEvent")] public string? LifecycleEvent { get; set; }
}
