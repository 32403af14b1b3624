/*
 * Shared helper of the report readers: turns a report's date range type into the UTC period it
 * covers. Preset ranges are counted in whole days, months or years of the client's time zone
 * around the reference date (the day the report is built); the end is exclusive. Custom keeps the
 * requested bounds.
 */
using _BRIVOLIA.Reports.Models;

namespace _BRIVOLIA.Reports.Services.Reports;

public static class ReportDataReaderServiceBase
{
    /// <summary>
    /// Example: Yesterday with reference 2024-03-10 14:00 in UTC+2 gives 2024-03-08 22:00Z to
    /// 2024-03-09 22:00Z; Last7Days covers the reference day and the six days before it.
    /// </summary>
    public static (DateTimeOffset from, DateTimeOffset to) GetPeriodFromTo(XReportDateRangeType rangeType, DateTimeOffset periodFrom, DateTimeOffset periodTo,
        TimeZoneInfo clientTimeZoneInfo, DateTimeOffset referenceDate)
    {
        var local = TimeZoneInfo.ConvertTime(referenceDate, clientTimeZoneInfo).DateTime;
        var today = local.Date;
        var month = new DateTime(today.Year, today.Month, 1);
        var year = new DateTime(today.Year, 1, 1);
        (DateTime from, DateTime to) period = rangeType switch
        {
            XReportDateRangeType.Today => (today, today.AddDays(1)),
            XReportDateRangeType.Yesterday => (today.AddDays(-1), today),
            XReportDateRangeType.Last7Days => (today.AddDays(-6), today.AddDays(1)),
            XReportDateRangeType.Last30Days => (today.AddDays(-29), today.AddDays(1)),
            XReportDateRangeType.ThisMonth => (month, month.AddMonths(1)),
            XReportDateRangeType.LastMonth => (month.AddMonths(-1), month),
            XReportDateRangeType.ThisYear => (year, year.AddYears(1)),
            XReportDateRangeType.LastYear => (year.AddYears(-1), year),
            _ => default,
        };
        if (rangeType == XReportDateRangeType.Custom || !Enum.IsDefined(rangeType))
            return (periodFrom.ToUniversalTime(), periodTo.ToUniversalTime());
        return (ToUtc(period.from, clientTimeZoneInfo), ToUtc(period.to, clientTimeZoneInfo));
    }

    private static DateTimeOffset ToUtc(DateTime local, TimeZoneInfo zone) =>
        new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone), TimeSpan.Zero);
}
