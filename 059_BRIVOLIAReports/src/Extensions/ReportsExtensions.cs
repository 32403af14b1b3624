/*
 * Reads and writes the reporting settings kept as phone system parameters or group properties.
 * These settings are the daily generation time, the e-mail size limit, the preparation time limit,
 * the next fire time and the backup restore time. Each getter parses a stored string and falls
 * back to a default when it is missing or fails to parse, so callers always get a value.
 */
using System.Globalization;
using _BRIVOLIA.Reports.Models;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Reports.Extensions
{
    public static class ReportsExtensions
    {
        /// <summary>
        /// Used when neither the group nor the phone system gives a valid generation time: 23:00.
        /// </summary>
        public static readonly TimeSpan DefaultReportGenerationTime = TimeSpan.FromHours(23);

        public static readonly string ReportGenerationHourParameterName = "SCHEDULED_REPORT_GENERATION_HOUR";
        public static readonly string ReportEmailMaxSizeParameterName = "REPORT_EMAIL_MAX_SIZE";
        public static readonly string ReportPreparationMaxTimeParameterName = "PREPARE_REPORT_MAX_TIME";
        public static readonly string ReportRowLimitParameterName = "REPORT_ROW_LIMIT";
        public static readonly string ReportNextFireTimeUtcParameterName = "REPORT_NEXT_FIRE_TIME_UTC";
        public static readonly string BackupRestoreTimeParameterName = "BACKUP_RESTORED_TIME";

        /// <summary>
        /// Lists the four chat-based report types.
        /// </summary>
        public static readonly XScheduledReportType[] ChatLogReports = [
            XScheduledReportType.ChatLogs,
            XScheduledReportType.QueueChatPerformance,
            XScheduledReportType.QueueAgentsChat,
            XScheduledReportType.AbandonedChats
        ];

        /// <summary>
        /// Order of precedence: the group property, then the phone system parameter, then 23:00.
        /// Example: the group value is empty and the system value is "7", so the first parse
        /// returns null and the result is 07:00. The system parameter is read even when the group
        /// value wins.
        /// </summary>
        public static TimeSpan GetScheduledReportGenerationTime(this Group group, IPhoneSystem phoneSystem)
        {
            var reportGenerationHourStr = phoneSystem.GetParameterValue(ReportGenerationHourParameterName);

            return ParseReportGenerationTime(group.GetPropertyValue(ReportGenerationHourParameterName))
                   ?? ParseReportGenerationTime(reportGenerationHourStr)
                   ?? DefaultReportGenerationTime;
        }

        public static TimeSpan GetScheduledReportGenerationTime(this IPhoneSystem phoneSystem)
        {
            return ParseReportGenerationTime(phoneSystem.GetParameterValue(ReportGenerationHourParameterName))
                   ?? DefaultReportGenerationTime;
        }

        /// <summary>
        /// The TimeSpan is stored with ToString, for example "07:00:00". ParseReportGenerationTime
        /// reads it back through its TimeSpan branch, because that text is not a plain integer.
        /// </summary>
        public static void SetScheduledReportGenerationTime(this IPhoneSystem phoneSystem, TimeSpan generationTime, IOMTransaction? saver = null)
        {
            phoneSystem.SetParameter(ReportGenerationHourParameterName, generationTime.ToString(), saver);
        }

        /// <summary>
        /// Accepts either a whole hour from 0 to 23 ("7" becomes 07:00) or time span text ("07:30"
        /// becomes 07:30). For the second form the Days and Hours components are checked. A null, empty
        /// or unparseable value returns null, which lets the callers' ?? chains fall through to the
        /// next source.
        /// </summary>
        public static TimeSpan? ParseReportGenerationTime(string? reportGenerationHourStr)
        {
            if (!string.IsNullOrEmpty(reportGenerationHourStr))
            {
                if (int.TryParse(reportGenerationHourStr, out var reportGenerationHour) && reportGenerationHour is >= 0 and <= 23)
                {
                    return TimeSpan.FromHours(reportGenerationHour);
                }

                if (TimeSpan.TryParse(reportGenerationHourStr, out var reportGenerationTime) && reportGenerationTime.Days == 0 && reportGenerationTime.Hours is >= 0 and <= 23)
                {
                    return reportGenerationTime;
                } 
            }

            return null;
        }

        /// <summary>
        /// The stored value is multiplied by 1024. For example, "500" gives 512000. A missing or
        /// non-numeric value gives 0.
        /// </summary>
        public static long ReportEmailMaxSize(this IPhoneSystem phoneSystem)
        {
            return long.TryParse(phoneSystem.GetParameterValue(ReportEmailMaxSizeParameterName), out var reportEmailMaxSize)
                ? reportEmailMaxSize * 1024
                : 0L;
        }
        
        /// <summary>
        /// Returns the stored integer as it is, or 3600 (60 * 60) when the parameter is missing or
        /// not an integer.
        /// </summary>
        public static int PrepareReportMaxTime(this IPhoneSystem phoneSystem)
        {
            return int.TryParse(phoneSystem.GetParameterValue(ReportPreparationMaxTimeParameterName), out int timeOut)
                ? timeOut
                : 60 * 60;
        }

        /// <summary>
        /// A missing or unparseable property gives null; a parsed value is normalized to UTC.
        /// </summary>
        public static DateTimeOffset? GetScheduledReportNextFireTimeUtc(this Group group)
        {
            return DateTimeOffset.TryParse(group.GetPropertyValue(ReportNextFireTimeUtcParameterName), out var dateTimeOffset)
                ? dateTimeOffset.ToUniversalTime()
                : null;
        }

        public static void SaveScheduledReportNextFireTimeUtc(this Group group, DateTimeOffset? nextFireTime)
        {
            // A null fire time becomes an empty string through the + "" concatenation. The getter
            // cannot parse that, so it reads back as null. Save persists the change at once.
            group.SetProperty(ReportNextFireTimeUtcParameterName, nextFireTime?.ToUniversalTime() + "");
            group.Save();
        }

        /// <summary>
        /// Defines the timestamp of the most recent backup restoration.
        /// </summary>
        public static DateTimeOffset GetBackupRestoredTimeUtc(this IPhoneSystem phoneSystem)
        {
            // The stored text is parsed with the invariant culture and labelled as UTC without
            // shifting it. When it fails to parse, the result falls back to the earliest time a
            // DateTime can hold.
            return DateTime.TryParse(phoneSystem.GetParameterValue(BackupRestoreTimeParameterName), CultureInfo.InvariantCulture, out var dateTime)
                ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc))
                : new DateTimeOffset(DateTime.MinValue.ToUniversalTime());
        }
    }
}
