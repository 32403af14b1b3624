/*
 * Converts a DateTime into the client's time zone; TimeZoneInfo treats the Unspecified kind as
 * local time.
 */
namespace _BRIVOLIA.Reports.Extensions
{
	public static class DateTimeExtensions
	{
		public static DateTime ToClientTime(this DateTime dateTime, TimeZoneInfo clientZoneInfo)
		{
			return TimeZoneInfo.ConvertTime(dateTime, clientZoneInfo);
		}
	}
}
