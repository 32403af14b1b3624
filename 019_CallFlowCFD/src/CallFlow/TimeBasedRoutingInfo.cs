/*
 * Carries one time-based routing decision: the destination, reason and prompt, along with the
 * local and UTC instant, the time zone and the hours mode that led to it.
 */
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow
{
    public struct TimeBasedRoutingInfo
    {
        public DestinationStruct destination;
        public GroupHoursMode mode;
        public CallControlAPI.DivertReason reason;
        public bool prompt_enabled;
        public string? prompt;
        public DateTime utc;
        public DateTime now;
        public TimeZoneInfo timezone;
        /// <summary>
        /// This can be set even when the holiday route was not taken, and it can be null when it
        /// was, because IsHoliday fills it before the group's hours mode decides.
        /// </summary>
        public OfficeHoliday? holiday;

        public override string ToString()
        {
            return $"prompt:({prompt_enabled}){prompt}\n" +
                   $"destination={destination}" +
                   $"({reason}(@mode={mode})\n" +
                   $"At:{now}({timezone})[{utc}(UTC)]\n" +
                   $"Holiday:{holiday}";
        }
    }
}
