/*
 * Formats durations as hours:minutes:seconds text in which the hours are not wrapped at 24.
 */
namespace _BRIVOLIA.Reports.Extensions
{
	public static class TimeSpanExtensions
	{
        /// <summary>
        /// Returns time span in format {0:D2}:{1:D2}:{2:D2}.
        /// More hours than 23 will be preserved and represented as {0:D2}.
        /// </summary>
        public static string ToFullHoursMinutesSecondsString(this TimeSpan? timeSpan)
        {
            // A null duration is formatted as zero, giving "00:00:00".
            return timeSpan.HasValue
                ? timeSpan.Value.ToFullHoursMinutesSecondsString()
                : new TimeSpan(0).ToFullHoursMinutesSecondsString();
        }

        public static string ToFullHoursMinutesSecondsString(this TimeSpan timeSpan)
        {
            // Rounds to whole seconds first. Example: 1 day 2 h 3 min 4.6 s is 93784.6 s, which
            // rounds to 93785 s and prints as "26:03:05".
            var fullTime = TimeSpan.FromSeconds(Math.Round(timeSpan.TotalSeconds));
            return $"{(int)fullTime.TotalHours:D2}:{fullTime.Minutes:D2}:{fullTime.Seconds:D2}";
        }
	}
}
