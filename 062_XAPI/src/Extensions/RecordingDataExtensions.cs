/*
 * Builds readable audit names for call recordings from the start time and each participant.
 */
using _BRIVOLIA.Recordings;
using static _BRIVOLIA.CallHistory.EndpointType;

namespace XAPI.Extensions
{
    public static class RecordingDataExtensions
    {
        public static string GetCallerNumber(RecParticipant participant)
        {
            // Queue prompt and redirect endpoints show their DN instead of a caller number.
            return participant.DnType is SPEAK_QUEUE_PROMPT or REDIRECT
                ? participant.Dn
                : participant.CallerNumber;
        }
        
        public static string AuditName(this RecordingData data)
        {
            var dnsText = string.Join(" : ", data.Participants.Select(RecordingParticipantToString).ToArray());
            // The start time uses the server's local time zone and the current culture's format.
            return $"{data.StartTime.ToLocalTime()} {dnsText}";
        }

        public static string RecordingParticipantToString(RecParticipant participant)
        {
            string dnName;
            if (!string.IsNullOrEmpty(participant.DisplayName))
                dnName = participant.DisplayName;
            else
                dnName = GetCallerNumber(participant) ?? string.Empty;

            // Example: no display name, caller 555, Dn 100 and DID 200 give 555 (100):200.
            dnName = dnName + " (" + participant.Dn + ")";
            if (!string.IsNullOrEmpty(participant.DidNumber)) dnName = dnName + ":" + participant.DidNumber;

            return dnName;
        }
    }
}
