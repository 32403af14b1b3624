/*
 * Top-level change-notification payload: a batch of notifications typed by their resource data,
 * plus any validation tokens.
 */
#region

using System.Text.Json.Serialization;

#endregion

namespace Integration.Microsoft365.Notifications.Models;

public class NotificationRoot<T>
where T : PlainResourceData
{
    [JsonPropertyName("value")] public Notification<T>[]? Value { get; set; }

    [JsonPropertyName("validationTokens")] public string[]? ValidationTokens { get; set; }
}
