/*
 * Holds a backup schedule and converts it to and from six-field cron text. The fields are seconds,
 * minutes, hours, day of month, month and day of week. Parse reads the three shapes that ToString
 * writes: daily, weekly and every N hours.
 */
using ConfigurationManagementModel;
using Microsoft.OData.Edm;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupSchedule")]
    public sealed partial class XBackupSchedule
    {
        [DataMember]
        public ScheduleType ScheduleType { get; set; }
        [DataMember]
        public DayOfWeek Day { get; set; }
        [DataMember]
        public TimeOfDay Time { get; set; }
        [DataMember]
        [Range(0, 23)]
        public int RepeatHours { get; set; }

        /// <summary>
        /// Cron numbers Sunday 7, while DayOfWeek numbers it 0 and gives Monday to Saturday 1 to 6.
        /// The getter maps Sunday to 7, and the setter maps 7 back to Sunday and casts every other
        /// value as it is.
        /// </summary>
        private int DayAsCron
        {
            get => Day == DayOfWeek.Sunday ? 7 : (int)Day;
            set => Day = value == 7 ? DayOfWeek.Sunday : (DayOfWeek)value;
        }

        [GeneratedRegex("^0\\s+0\\s+\\*/([0-9]+)\\s+\\*\\s+\\*\\s+\\?$")]
        private static partial Regex RgHourly();
        [GeneratedRegex("^0\\s+([0-9]+)\\s+([0-9]+)\\s+\\*\\s+\\*\\s+\\?$")]
        private static partial Regex RgDaily();
        [GeneratedRegex("^0\\s+([0-9]+)\\s+([0-9]+)\\s+\\?\\s+\\*\\s+([0-9])$")]
        private static partial Regex RgWeekly();

        /// <summary>
        /// Patterns are tried in the order daily, weekly, hourly, and the first match wins; text
        /// that matches none returns a schedule with every property at its default. Example: "0 30
        /// 2 * * ?" gives Daily at 02:30, because group 1 holds the minutes and group 2 the hours,
        /// and "0 15 3 ? * 7" gives Weekly at 03:15 on Sunday.
        /// </summary>
        public static XBackupSchedule Parse(string cronString)
        {
            var ret = new XBackupSchedule();
            var match = RgDaily().Match(cronString);
            if (match.Success)
            {
                ret.ScheduleType = ScheduleType.Daily;
                ret.Time = (TimeOfDay)new TimeSpan(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[1].Value), 0);
                return ret;
            }

            match = RgWeekly().Match(cronString);
            if (match.Success)
            {
                ret.ScheduleType = ScheduleType.Weekly;
                ret.Time = (TimeOfDay)new TimeSpan(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[1].Value), 0);
                ret.DayAsCron = int.Parse(match.Groups[3].Value);
                return ret;
            }

            match = RgHourly().Match(cronString);
            if (match.Success)
            {
                ret.ScheduleType = ScheduleType.EveryHours;
                ret.RepeatHours = int.Parse(match.Groups[1].Value);
                return ret;
            }

            return ret;
        }

        public override string ToString()
        {
            return ScheduleType switch
            {
                ScheduleType.Daily => $"0 {Time.Minutes} {Time.Hours} * * ?",
                ScheduleType.EveryHours => $"0 0 */{RepeatHours} * * ?",
                _ => $"0 {Time.Minutes} {Time.Hours} ? * {DayAsCron}",
            };
        }
    }
}
