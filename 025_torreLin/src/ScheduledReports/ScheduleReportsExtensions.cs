/*
 * Builds a GroupReportsConfiguration from a group, taking its number directly and the execution
 * time and time zone from extension methods, the first of which uses the phone system.
 */
namespace _torreLin.ScheduledReports;

using _BRIVOLIA.Reports.Extensions;
using ExtensionUtils;
using SOLLAVEX.Configuration;

internal static class ScheduleReportsExtensions
{
    public static GroupReportsConfiguration GetReportsConfiguration(this Group group, IPhoneSystem phoneSystem)
    {
        return new GroupReportsConfiguration
        {
            Number = group.Number,
            ExecutionTime = group.GetScheduledReportGenerationTime(phoneSystem),
            TimeZoneInfo = group.GetTimeZoneInfo()
        };
    }
}
