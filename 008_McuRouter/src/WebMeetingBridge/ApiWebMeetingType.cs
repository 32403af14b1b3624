/*
 * Distinguishes meetings from webinars; the converter attribute makes System.Text.Json write the
 * member name instead of the number.
 */
using System.Text.Json.Serialization;

namespace WebMeetingBridge
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ApiWebMeetingType
    {
        Webmeeting = 0,
        Webinar = 1
    }
}
