/*
 * Small helpers the workers call as Utils: sizes as text and numbers from text (012's helpers), and
 * a date with its time of day replaced.
 */
using GenericUtilsNet;
using GenericUtilsNet.Extensions;

namespace _torreLin.OtherTasks;

internal static class Utils
{
    public static string GetSizeString(ulong size) => size.GetSizeString();

    public static int StringToInt(string value) => Utilities.StringToInt(value);

    /// <summary>The same day at the given hour, minute and second.</summary>
    public static DateTimeOffset ChangeTime(DateTimeOffset date, int hour, int minute, int second) =>
        new(date.Year, date.Month, date.Day, hour, minute, second, date.Offset);
}
