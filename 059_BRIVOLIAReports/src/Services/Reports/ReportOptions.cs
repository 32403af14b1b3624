/*
 * Fixed date and time formats used by the report services, with a settable duration format and row
 * limit.
 */
using System.Text.Json.Nodes;

namespace _BRIVOLIA.Reports.Services.Reports;

public class ReportOptions
{
    public string ReportDateTimeFormat { get; } = "yyyy-MM-ddTHH:mm:ss";
    public string ReportDateFormat { get; } = "yyyy-MM-dd";
    public string ReportTimeSpanFormat { get; set; } = @"hh\:mm\:ss";
    public int MaxReportRowsCount { get; set; } = 20_000;
}
