/*
 * Stand-in for the Calendar API client's resources: the JSON fields of event lists, events and
 * notification channels that the Workspace integration reads or sends.
 */
using System.Globalization;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class Events : IDirectResponseSchema
{
    [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
    [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Event : IDirectResponseSchema
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("eventType")] public virtual string EventType { get; set; }
    [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
    [JsonProperty("end")] public virtual EventDateTime End { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class EventDateTime
{
    /// <summary>The date of an all-day event (yyyy-mm-dd).</summary>
    [JsonProperty("date")] public virtual string Date { get; set; }

    [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }

    [JsonIgnore]
    public virtual DateTimeOffset? DateTimeDateTimeOffset
    {
        get => DateTimeRaw == null ? null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture);
        set => DateTimeRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
    }

    [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
}

public class Channel : IDirectResponseSchema
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("address")] public virtual string Address { get; set; }
    [JsonProperty("token")] public virtual string Token { get; set; }
    [JsonProperty("params")] public virtual IDictionary<string, string> Params__ { get; set; }
    [JsonProperty("resourceId")] public virtual string ResourceId { get; set; }
    [JsonProperty("expiration")] public virtual long? Expiration { get; set; }
    [JsonProperty("etag")] public virtual string ETag { get; set; }
}
