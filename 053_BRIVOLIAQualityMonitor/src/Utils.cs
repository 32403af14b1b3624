/*
 * Formatting helpers for report output: number rounding for display, whole-second durations and
 * length-capped strings.
 */
namespace _BRIVOLIA.QualityMonitor
{
    using System;
    using System.Globalization;

    public static class Utils
    {
        /// <summary>
        /// Truncates to one decimal whatever fractional is, then pads with invariant thousands
        /// separators: 1234.56 with fractional 2 gives "1,234.50", and null gives an empty string.
        /// </summary>
        public static string Rnd(double? val, int fractional = 1)
        {
            if (val == null)
                return "";

            double rounded = Math.Truncate((double)val * 10) / 10;
            string formatThousand = "{0:N" + fractional + "}";
            return string.Format(CultureInfo.InvariantCulture, formatThousand, rounded);
        }

        public static TimeSpan StripMilliseconds(this TimeSpan time)
        {
            return new TimeSpan(time.Days, time.Hours, time.Minutes, time.Seconds);
        }

        /// <summary>
        /// Keeps at most the first limit characters, and null returns defaultValue.
        /// </summary>
        public static string? Limit(this string? str, int limit = 50, string? defaultValue = null)
        {
            if (str == null)
                return defaultValue;

            if (str.Length <= limit)
                return str;

            return str.Substring(0, limit);
        }
    }
}
