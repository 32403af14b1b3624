/*
 * Top-level payload holding a batch of lifecycle notifications.
 */
#region

using System.Text.Json.Serialization;

#endregion

namespace Integration.Microsoft365.Notifications.Models;

public class LifecycleNotificationRoot
{
    [JsonPropertyName("value")] public LifecycleNotification[]? Value { get; set; }
}
