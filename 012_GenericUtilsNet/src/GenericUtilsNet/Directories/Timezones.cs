using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GenericUtilsNet.Directories
{
    /// <summary>
    /// The time zones offered: one for each Windows zone, in UTC offset order, each with a numeric id
    /// of up to three digits that is the same on every machine, since the configuration stores it and
    /// the phone templates name it ("6" Pacific, the default; "36" UTC, the templates' GMT 0:00;
    /// "4" Central Europe), and with its IANA and Windows ids, so a zone stored by either is found.
    /// </summary>
    public static class Timezones
    {
        private static readonly (int Id, string Iana)[] Zones =
        {
            (1, "Etc/GMT+12"),
            (2, "Etc/GMT+11"),
            (3, "America/Adak"), (5, "Pacific/Honolulu"),
            (7, "Pacific/Marquesas"),
            (8, "America/Anchorage"), (9, "Etc/GMT+9"),
            (6, "America/Los_Angeles"), (10, "America/Tijuana"), (11, "Etc/GMT+8"),
            (12, "America/Denver"), (13, "America/Phoenix"), (14, "America/Whitehorse"),
            (15, "America/Regina"), (16, "America/Guatemala"), (17, "America/Chicago"), (18, "America/Mexico_City"),
            (19, "Pacific/Easter"), (20, "America/Chihuahua"),
            (21, "America/Havana"), (22, "America/New_York"), (23, "America/Cancun"), (24, "America/Port-au-Prince"),
            (25, "America/Bogota"), (26, "America/Grand_Turk"), (27, "America/Indiana/Indianapolis"),
            (28, "America/Halifax"), (29, "America/Cuiaba"), (30, "America/Santiago"), (31, "America/La_Paz"),
            (32, "America/Caracas"),
            (33, "America/St_Johns"),
            (34, "America/Argentina/Buenos_Aires"), (35, "America/Bahia"), (37, "America/Sao_Paulo"),
            (38, "America/Punta_Arenas"), (39, "America/Montevideo"), (40, "America/Asuncion"),
            (41, "America/Cayenne"), (42, "America/Miquelon"), (43, "America/Araguaina"),
            (44, "America/Nuuk"), (45, "Etc/GMT+2"),
            (46, "Atlantic/Azores"), (47, "Atlantic/Cape_Verde"),
            (48, "Europe/London"), (49, "Atlantic/Reykjavik"), (50, "Africa/Sao_Tome"), (36, "Etc/UTC"),
            (4, "Europe/Budapest"), (51, "Europe/Warsaw"), (52, "Africa/Casablanca"), (53, "Europe/Paris"),
            (54, "Africa/Lagos"), (55, "Europe/Berlin"),
            (56, "Europe/Chisinau"), (57, "Africa/Cairo"), (58, "Europe/Kyiv"), (59, "Europe/Bucharest"),
            (60, "Asia/Jerusalem"), (61, "Europe/Kaliningrad"), (62, "Africa/Tripoli"), (63, "Asia/Beirut"),
            (64, "Africa/Windhoek"), (65, "Africa/Johannesburg"), (66, "Africa/Juba"), (67, "Africa/Khartoum"),
            (68, "Asia/Hebron"),
            (69, "Asia/Riyadh"), (70, "Asia/Baghdad"), (71, "Europe/Minsk"), (72, "Africa/Nairobi"),
            (73, "Asia/Amman"), (74, "Europe/Moscow"), (75, "Asia/Damascus"), (76, "Europe/Istanbul"),
            (77, "Europe/Volgograd"),
            (78, "Asia/Tehran"),
            (79, "Asia/Dubai"), (80, "Europe/Astrakhan"), (81, "Asia/Baku"), (82, "Asia/Yerevan"),
            (83, "Asia/Tbilisi"), (84, "Indian/Mauritius"), (85, "Europe/Samara"), (86, "Europe/Saratov"),
            (87, "Asia/Kabul"),
            (88, "Asia/Almaty"), (89, "Asia/Yekaterinburg"), (90, "Asia/Karachi"), (91, "Asia/Qyzylorda"),
            (92, "Asia/Tashkent"),
            (93, "Asia/Kolkata"), (94, "Asia/Colombo"),
            (95, "Asia/Kathmandu"),
            (96, "Asia/Dhaka"), (97, "Asia/Omsk"),
            (98, "Asia/Yangon"),
            (99, "Asia/Barnaul"), (100, "Asia/Novosibirsk"), (101, "Asia/Krasnoyarsk"), (102, "Asia/Bangkok"),
            (103, "Asia/Tomsk"), (104, "Asia/Hovd"),
            (105, "Asia/Shanghai"), (106, "Asia/Irkutsk"), (107, "Asia/Singapore"), (108, "Asia/Taipei"),
            (109, "Asia/Ulaanbaatar"), (110, "Australia/Perth"),
            (111, "Australia/Eucla"),
            (112, "Asia/Seoul"), (113, "Asia/Pyongyang"), (114, "Asia/Tokyo"), (115, "Asia/Chita"),
            (116, "Asia/Yakutsk"),
            (117, "Australia/Darwin"), (118, "Australia/Adelaide"),
            (119, "Australia/Sydney"), (120, "Australia/Brisbane"), (121, "Australia/Hobart"),
            (122, "Asia/Vladivostok"), (123, "Pacific/Port_Moresby"),
            (124, "Australia/Lord_Howe"),
            (125, "Pacific/Bougainville"), (126, "Pacific/Guadalcanal"), (127, "Asia/Magadan"),
            (128, "Pacific/Norfolk"), (129, "Asia/Srednekolymsk"), (130, "Asia/Sakhalin"),
            (131, "Pacific/Fiji"), (132, "Pacific/Auckland"), (133, "Asia/Kamchatka"), (134, "Etc/GMT-12"),
            (135, "Pacific/Chatham"),
            (136, "Pacific/Apia"), (137, "Pacific/Tongatapu"), (138, "Etc/GMT-13"),
            (139, "Pacific/Kiritimati"),
        };

        private static readonly Lazy<IReadOnlyDictionary<string, Timezone>> _all = new(Load);

        /// <summary>The zones keyed by their numeric id, in UTC offset order.</summary>
        public static IReadOnlyDictionary<string, Timezone> AllTimezones => _all.Value;

        /// <summary>
        /// The zone with this numeric id, IANA or Windows id, or null; any other IANA zone finds the
        /// zone of its Windows zone.
        /// </summary>
        public static Timezone GetTimezone(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            if (AllTimezones.TryGetValue(id, out var tz))
                return tz;
            string windows = TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var w) ? w : id;
            return AllTimezones.Values.FirstOrDefault(z => string.Equals(z.LinuxTimezone, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(z.WindowsTimezone, windows, StringComparison.OrdinalIgnoreCase));
        }

        private static IReadOnlyDictionary<string, Timezone> Load()
        {
            var result = new Dictionary<string, Timezone>(StringComparer.Ordinal);
            foreach (var (id, iana) in Zones)
            {
                // A zone this machine's time zone data lacks is left out.
                if (!TimeZoneInfo.TryFindSystemTimeZoneById(iana, out var info) || !TimeZoneInfo.TryConvertIanaIdToWindowsId(iana, out var windows))
                    continue;
                var key = id.ToString(CultureInfo.InvariantCulture);
                result.Add(key, new Timezone
                {
                    Id = key,
                    Name = info.DisplayName,
                    LinuxTimezone = iana,
                    WindowsTimezone = windows,
                    Offset = FormatOffset(info.BaseUtcOffset),
                });
            }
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
