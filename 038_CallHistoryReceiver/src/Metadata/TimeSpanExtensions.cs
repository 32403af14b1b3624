/*
 * Formats a duration as hours, minutes and seconds with hours not wrapped at 24, so 26 hours 5
 * minutes 3 seconds gives 26:05:03.
 */
namespace CallHistoryReceiver.Metadata
{
    internal static class TimeSpanExtensions
    {
        internal static string ToFullHoursMinutesSecondsString(this TimeSpan? timeSpan)
        {
            // A null duration is treated as zero and yields 00:00:00.
            if (timeSpan == null)
                timeSpan = new TimeSpan(0);
            
            return $"{(int)timeSpan.Value.TotalHours:D2}:{timeSpan.Value.Minutes:D2}:{timeSpan.Value.Seconds:D2}";
        }

        internal static string ToFullHoursMinutesSecondsString(this TimeSpan timeSpan)
        {
            return $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }
    }
}
