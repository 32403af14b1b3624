/*
 * Builds the call log CSV from call_log_data: the calls started in the period, narrowed by the
 * source and destination (party kind and a text found in the number, caller id or name), by
 * answered or unanswered, by a ringing or talking time range, and without the sub-rows of a call
 * when asked. A group tenant sees the calls one of its parties (members, queue agents, ring
 * group members) took part in; the web client (062) pages the same rows.
 */
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.Json;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;

namespace _BRIVOLIA.Reports.Services.Reports;

/// <summary>
/// Reads call_log_data through the context's LINQ set, so each filter below is added to one SQL
/// query. The report writer then calls GetCsvLine once per row.
/// </summary>
public class ReportCallLogDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
    : IReportDataReaderService, IReport<XCallLogData, ReportCallLogDataReaderServiceParams>
{
    public string CsvFileName => "call_log.csv";

    /// <summary>
    /// Nine columns, in the order of the items GetCsvLine builds.
    /// </summary>
    public string CsvHeaderColumnNames => "Call Time,Call ID,From,To,Ringing,Talking,Answered,Cost,Reason";

    public IQueryable<XCallLogData> ApplyVisibilityFilter(ReportCallLogDataReaderServiceParams p)
    {
        // Either a null participant list or a tenant of another kind gives an empty result.
        var dns = Tenant.GetParticipantDNsForReports(true, true, true);
        if (dns is null || Tenant is not (CommonTenant or GroupTenant))
            return Enumerable.Empty<XCallLogData>().AsQueryable();

        // Both bounds become UTC DateTime values, matching StartTime, which GetCsvLine also reads
        // as UTC. Rows with a null start time never match.
        var from = p.PeriodFrom.UtcDateTime;
        var to = p.PeriodTo.UtcDateTime;
        var query = DbContext.CallLogData.Where(t => t.StartTime >= from && t.StartTime < to);
        if (Tenant is GroupTenant)
        {
            // MDSScope is read as a comma-separated list. For example, "100,101," gives
            // ["100","101"], with empty pieces dropped. An empty scope gives no members and so no
            // rows.
            var members = dns.Value.MDSScope.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // A call is kept when either its source or its destination is one of the members.
            query = query.Where(t => members.Contains(t.SourceDn) || members.Contains(t.DestinationDn));
        }
        // Type 0 means any source type, and the same holds for DestinationType below.
        if (p.SourceType != 0)
            query = query.Where(t => t.SourceType == p.SourceType);
        // The text may be found in any of the three fields.
        if (!string.IsNullOrEmpty(p.SourceFilter))
            query = query.Where(t => t.SourceDn.Contains(p.SourceFilter) || t.SourceCallerId.Contains(p.SourceFilter) || t.SourceDisplayName.Contains(p.SourceFilter));
        if (p.DestinationType != 0)
            query = query.Where(t => t.DestinationType == p.DestinationType);
        if (!string.IsNullOrEmpty(p.DestinationFilter))
            query = query.Where(t => t.DestinationDn.Contains(p.DestinationFilter) || t.DestinationCallerId.Contains(p.DestinationFilter) || t.DestinationDisplayName.Contains(p.DestinationFilter));
        // calls type: 1 answered, 2 unanswered, otherwise all
        if (p.CallsType == 1)
            query = query.Where(t => t.Answered == true);
        else if (p.CallsType == 2)
            query = query.Where(t => t.Answered != true);
        // call time filter: 1 ringing time, 2 talking time, within the given "hh:mm:ss" bounds
        if (p.CallTimeFilterType is 1 or 2)
        {
            // An unparsable or missing bound leaves that side open. For example, From "00:00:30"
            // with no To keeps durations of 30 s and more. A bare number is read as days, so "30"
            // means 30 days.
            var min = TimeSpan.TryParse(p.CallTimeFilterFrom, CultureInfo.InvariantCulture, out var f) ? f : TimeSpan.Zero;
            var max = TimeSpan.TryParse(p.CallTimeFilterTo, CultureInfo.InvariantCulture, out var t2) ? t2 : TimeSpan.MaxValue;
            // Type 1 filters ringing time and type 2 talking time. Both bounds are inclusive.
            query = p.CallTimeFilterType == 1
                ? query.Where(t => t.RingingDuration >= min && t.RingingDuration <= max)
                : query.Where(t => t.TalkingDuration >= min && t.TalkingDuration <= max);
        }
        // Only rows with Indent null or 0 stay, which drops the sub-rows of a call.
        if (p.HidePcalls)
            query = query.Where(t => t.Indent == null || t.Indent == 0);
        // Newest first. Rows with the same start time and call id come by indent, lowest first.
        // GetReport keeps this order when it cuts at the row limit.
        return query.OrderByDescending(t => t.StartTime).ThenBy(t => t.CallId).ThenBy(t => t.Indent);
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // A JSON null yields InvalidParamsException. Without DateRangeType, the sent period is
        // used as given, in UTC.
        var p = JsonSerializer.Deserialize<ReportCallLogDataReaderServiceParams>(serializedParams) ?? throw new InvalidParamsException();
        (p.PeriodFrom, p.PeriodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(p.DateRangeType ?? XReportDateRangeType.Custom, p.PeriodFrom, p.PeriodTo, clientTimeZoneInfo, referenceDate);
        return this.GetReport(p, clientTimeZoneInfo, Options, cancellationToken);
    }

    public string GetCsvLine(XCallLogData row, TimeZoneInfo clientTimeZoneInfo)
    {
        // A null start time gives an empty cell, and Answered null or false prints "Unanswered".
        // The cost uses the invariant culture, so its decimal point is "." whatever the server's
        // culture. A null cost leaves the cell empty.
        string[] items =
        {
            row.StartTime is { } start ? DateTime.SpecifyKind(start, DateTimeKind.Utc).ToClientTime(clientTimeZoneInfo).ToString(Options.ReportDateTimeFormat) : "",
            row.CallId.ToString(CultureInfo.InvariantCulture),
            Party(row.SourceDn, row.SourceDisplayName),
            Party(row.DestinationDn, row.DestinationDisplayName),
            row.RingingDuration.ToFullHoursMinutesSecondsString(),
            row.TalkingDuration.ToFullHoursMinutesSecondsString(),
            row.Answered == true ? "Answered" : "Unanswered",
            row.CallCost?.ToString(CultureInfo.InvariantCulture) ?? "",
            row.Reason ?? "",
        };
        return string.Join(",", items.Select(item => item.EscapeForCSV()));
    }

    /// <summary>
    /// Example: "101" and "Ann" give "101 Ann". A null number with "Ann" gives "Ann" after Trim. An
    /// empty or null name gives the number alone.
    /// </summary>
    private static string Party(string? dn, string? name) => string.IsNullOrEmpty(name) ? dn ?? "" : $"{dn} {name}".Trim();
}

[DataContract(Name = "ReportCallLogDataReaderServiceParams")]
public class ReportCallLogDataReaderServiceParams
{
    [DataMember] public DateTimeOffset PeriodFrom { get; set; }
    [DataMember] public DateTimeOffset PeriodTo { get; set; }
    [DataMember] public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember] public int SourceType { get; set; }
    [DataMember] public string? SourceFilter { get; set; }
    [DataMember] public int DestinationType { get; set; }
    [DataMember] public string? DestinationFilter { get; set; }
    [DataMember] public int CallsType { get; set; }
    /// <summary>
    /// 0, or any value other than 1 and 2, applies no time filter.
    /// </summary>
    [DataMember] public int CallTimeFilterType { get; set; }
    [DataMember] public string? CallTimeFilterFrom { get; set; }
    [DataMember] public string? CallTimeFilterTo { get; set; }
    [DataMember] public bool HidePcalls { get; set; }
    [DataMember] public string ClientTimeZone { get; set; } = "";
}
