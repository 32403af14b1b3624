/*
 * Carries one scheduled report's name, schedule and report types, recipient addresses, link and
 * parameters, all set once at creation; only RowLimitReached stays writable.
 */
namespace _torreLin.ScheduledReports;

using System.Collections.Generic;

/// <summary>
///  Contains data related to the report itself
/// </summary>
internal class ScheduledReportData
{
    public required string Name { get; init; }
    public required int ScheduleType { get; init; }
    public required List<string> EmailAddresses { get; init; }
    public required int ReportType { get; init; }
    public required string ReportLink { get; init; }
    public required string ReportParams { get; init; }

    public bool RowLimitReached { get; set; }
}
