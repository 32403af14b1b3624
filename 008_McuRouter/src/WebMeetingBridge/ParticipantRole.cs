/*
 * Participant roles serialized by name through System.Text.Json, while the integer values stay
 * fixed as the inline comment requires.
 */
using System.Text.Json.Serialization;

namespace WebMeetingBridge
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ParticipantRole
    {
        /* DO NOT CHANGE THIS ENUM INTEGER VALUES */
        Participant = 0,
        CoHost = 1
        /* DO NOT CHANGE THIS ENUM INTEGER VALUES */
    }
}
