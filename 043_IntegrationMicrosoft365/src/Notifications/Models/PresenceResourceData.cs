/*
 * Presence resource data, adding availability and activity strings to the base id and OData
 * fields.
 */
using System.Text.Json.Serialization;

namespace Integration.Microsoft365.Notifications.Models;

public class PresenceResourceData : PlainResourceData
{
    [JsonPropertyName("availability")]
    public string? Availability { get; set; }

    [JsonPropertyName("activity")]
    public string? Activity { get; set; }
}
