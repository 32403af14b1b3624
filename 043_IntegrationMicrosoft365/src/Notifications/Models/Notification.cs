/*
 * Maps one change notification from JSON. It holds the change type, the client state to verify,
 * the resource path, and the subscription id and expiry. The changed item arrives either as
 * encrypted content or as plain resource data deserialized as T.
 */
#region

using System.Text.Json.Serialization;

#endregion

namespace Integration.Microsoft365.Notifications.Models;

public class Notification<T>
where T : PlainResourceData
{
    [JsonPropertyName("changeType")] public string? ChangeType { get; set; }

    [JsonPropertyName("clientState")] public string? ClientState { get; set; }

    [JsonPropertyName("resource")] public string? Resource { get; set; }

    /// <summary>
    /// Not nullable, so a missing field yields default(DateTimeOffset) rather than null.
    /// </summary>
    [JsonPropertyName("subscriptionExpirationDateTime")] public DateTimeOffset SubscriptionExpirationDateTime { get; set; }

    [JsonPropertyName("subscriptionId")] public string? SubscriptionId { get; set; }

    [JsonPropertyName("encryptedContent")] public EncryptedContent? EncryptedContent { get; set; }

    [JsonPropertyName("resourceData")] public T? ResourceData { get; set; }
}
