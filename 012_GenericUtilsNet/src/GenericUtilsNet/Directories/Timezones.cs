using System;
using System.Collections.Generic;
using System.Linq;

namespace GenericUtilsNet.Directories
{
    /// <summary>
    /// The time zones this machine knows, keyed by their IANA id (the directory's id), each
    /// with its Windows id, so a stored zone can be found on either kind of system.
    /// </summary>
    public static class Timezones
    {
        private static readonly Lazy<IReadOnlyDictionary<string, Timezone>> _all = new(Load);

        public static IReadOnlyDictionary<string, Timezone> AllTimezones => _all.Value;

        /// <summary>The zone with this id (IANA, or a Windows id), or null.</summary>
        public static Timezone GetTimezone(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            if (AllTimezones.TryGetValue(id, out var tz))
                return tz;
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && AllTimezones.TryGetValue(iana, out tz) ? tz : null;
        }

        private static IReadOnlyDictionary<string, Timezone> Load()
        {
            var zones = new List<Timezone>();
            foreach (var info in TimeZoneInfo.GetSystemTimeZones())
            {
                string iana = info.HasIanaId ? info.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(info.Id, out var i) ? i : null;
                string windows = info.HasIanaId ? (TimeZoneInfo.TryConvertIanaIdToWindowsId(info.Id, out var w) ? w : null) : info.Id;
                if (iana == null || windows == null)
                    continue;
                zones.Add(new Timezone
                {
                    Id = iana,
                    Name = info.DisplayName,
                    LinuxTimezone = iana,
                    WindowsTimezone = windows,
                    Offset = FormatOffset(info.BaseUtcOffset),
                });
            }
            var result = new Dictionary<string, Timezone>(StringComparer.OrdinalIgnoreCase);
            foreach (var tz in zones.OrderBy(z => z.Offset.StartsWith('-') ? -TimeSpan.Parse(z.Offset.TrimStart('-')).TotalMinutes : TimeSpan.Parse(z.Offset).TotalMinutes).ThenBy(z => z.Id, StringComparer.Ordinal))
                result.TryAdd(tz.Id, tz);
            return result;
        }

        private static string FormatOffset(TimeSpan offset)
        {
            var sign = offset < TimeSpan.Zero ? "-" : string.Empty;
            offset = offset.Duration();
            return $"{sign}{(int)offset.TotalHours}:{offset.Minutes:00}";
        }
    }
}
