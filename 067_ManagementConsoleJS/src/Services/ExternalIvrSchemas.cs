/*
 * Defines the JSON shape of external call flow webhook packets: each packet carries a sequence
 * number and one event with a type, an entity and optional attached data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManagementConsoleJS.Services;

public class ExternalCallFlowAppHookEvent
{
    [JsonPropertyName("event_type")]
    public required ExtenalCallFlowEventTypes EventType { get; init; }

    [JsonPropertyName("entity")]
    public required string Entity { get; init; }

    /// <summary>
    /// Declared as object, so System.Text.Json reads it as a JsonElement.
    /// </summary>
    [JsonPropertyName("attached_data")]
    public object AttachedData { get; init; }
}

public class ExternalCallFlowAppHookPacket
{
    /// <summary>
    /// Required members must appear in the JSON or deserialization fails.
    /// </summary>
    [JsonPropertyName("sequence")]
    public required long SequenceNumber { get; init; }

    [JsonPropertyName("event")]
    public required ExternalCallFlowAppHookEvent Event { get; init; }
}
