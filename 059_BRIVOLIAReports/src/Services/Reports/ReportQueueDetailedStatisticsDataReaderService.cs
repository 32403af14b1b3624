/*
 * Produces the detailed queue statistics CSV: call totals, abandoned and answered calls, service
 * percentage, callbacks, and total and mean talk time per queue. GetCsvStream deserializes the
 * parameters and resolves the date range, then calls the IReport GetReport method.
 * ApplyVisibilityFilter parses the wait interval and calls call_cent_qdetail_agent_proc with the
 * tenant's member and observer DNs. For a group tenant it also restricts rows to the group's
 * queues. GetCsvLine derives the abandoned count, the percentage and the mean from each row's raw
 * counts.
 */
using ExtensionUtils;

namespace _BRIVOLIA.Reports.Services.Reports;

using Extensions;
using Services.DB;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using Exceptions;
using Models;
using global::ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;

public class ReportQueueDetailedStatisticsDataReaderService(
    ReportOptions Options,
    AppDbContext DbContext,
    ITenant Tenant
    ) : IReportDataReaderService, IReport<XDetailedQueueStatistics, ReportQueueDetailedStatisticsDataReaderServiceParams> {
    private ReportOptions options = Options;
    private AppDbContext dbContext = DbContext;
    private ITenant tenant = Tenant;

    public string CsvFileName => "detailed_queue_statistics.csv";

    public string CsvHeaderColumnNames => "Queue,Calls Total,Calls Abandoned,Calls Answered,% Calls Serviced,Successful Callbacks,Talk Time Total,Talk Time Mean";

    public IQueryable<XDetailedQueueStatistics> ApplyVisibilityFilter(ReportQueueDetailedStatisticsDataReaderServiceParams parameters) {
        // WaitInterval is parsed with the current culture, so "00:00:20" becomes 20 seconds. Text
        // that does not parse yields an empty report instead of an exception.
        if (!TimeSpan.TryParse(parameters.WaitInterval, out var waitInterval)) {
            return Enumerable.Empty<XDetailedQueueStatistics>().AsQueryable();
        }

        // Null participants skip the query and the method returns no rows.
        var participants = tenant.GetParticipantDNsForReports(true, true, false);
        if (participants != null) {
            // queue_dn_number is the part of queue_dn before ' - '. ORDER BY sorts on the part
            // after ' - ', so '800 - Sales' sorts as 'Sales'. waitInterval is passed as a TimeSpan
            // parameter.
            FormattableString sql =
            $@"
                SELECT
                    LEFT(t.queue_dn, POSITION(' - ' IN t.queue_dn) - 1) AS queue_dn_number,
                    t.* 
                FROM call_cent_qdetail_agent_proc(
                    queue_dn_str := {parameters.QueueDnStr},
                    start_dt := {parameters.StartDt},
                    end_dt := {parameters.EndDt},
                    wait_interval := {waitInterval},
                    members := {participants.Value.Item1},
                    observers := {participants.Value.Item2}
                ) AS t
                ORDER BY substring(t.queue_dn, POSITION(' - ' IN t.queue_dn) + 3)";
            // Only Common and Group tenants reach the query. Any other kind falls through to the
            // empty result.
            switch (tenant) {
                case CommonTenant:
                    return dbContext.DetailedQueueStatistics.FromSqlInterpolated(sql);
                case GroupTenant:
                    var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                    return dbContext.DetailedQueueStatistics.FromSqlInterpolated(sql)
                        .Where(t => queues.Contains(t.QueueDnNumber)); 
            }
        }
        return Enumerable.Empty<XDetailedQueueStatistics>().AsQueryable();
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams,
        DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken) {
        var p = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);
        return (this as IReport<XDetailedQueueStatistics, ReportQueueDetailedStatisticsDataReaderServiceParams>).GetReport(p, clientTimeZoneInfo, options, cancellationToken);
    }

    /// <summary>
    /// The Queue column keeps the text after the first "- ", so "800 - Sales" prints "Sales".
    /// Abandoned is calls minus answered: 10 and 7 give 3. The percentage uses decimal division and
    /// default rounding to even: 8 calls with 1 answered gives 12.5, written as "12%". Null or zero
    /// calls give "0%". The mean divides talk time by answered calls, and a null or non-positive
    /// count is treated as 1: 01:00:00 over 4 answers gives 00:15:00. A null total counts as zero.
    /// </summary>
    public string GetCsvLine(XDetailedQueueStatistics row, TimeZoneInfo clientTimeZoneInfo) {
        var separator = ",";
        string[] items = [
            row.QueueDn?[(row.QueueDn.IndexOf("- ", StringComparison.Ordinal) + 2)..] ?? "",
            row.CallsCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
            ((row.CallsCount ?? 0) - (row.AnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
            row.AnsweredCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
            row.CallsCount > 0 ? Math.Round((100/(decimal)(row.CallsCount ?? 1)) * (row.AnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture) + "%" : "0%",
            row.CallbacksCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
            row.TalkTime.ToFullHoursMinutesSecondsString(),
            (row.TalkTime ?? new TimeSpan(0)).Divide((double)((row.AnsweredCount ?? 1) <= 0 ? 1: row.AnsweredCount ?? 1)).ToFullHoursMinutesSecondsString(),
        ];
        return string.Join(separator,
            items.Select(item => item.EscapeForCSV()));
    }

    /// <summary>
    /// Null deserialization throws InvalidParamsException, and JSON without the required strings
    /// throws from the serializer. StartDt and EndDt are replaced by the period resolved in the
    /// client's zone, with Custom used when no range type is given.
    /// </summary>
    private ReportQueueDetailedStatisticsDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate) {
        var parameters = JsonSerializer.Deserialize<ReportQueueDetailedStatisticsDataReaderServiceParams>(serializedParams);
        if (parameters != null) {
            var (startDt, endDt) = ReportDataReaderServiceBase.GetPeriodFromTo(parameters.DateRangeType ?? XReportDateRangeType.Custom,
                parameters.StartDt, parameters.EndDt, timeZoneInfo, referenceDate);
            parameters.StartDt = startDt;
            parameters.EndDt = endDt;
            return parameters;
        }
        throw new InvalidParamsException();
    }
}

/// <summary>
/// WaitInterval stays a string here. It is parsed only in ApplyVisibilityFilter, where invalid text
/// empties the report.
/// </summary>
[DataContract(Name = "ReportQueueDetailedStatisticsDataReaderServiceParams")]
public class ReportQueueDetailedStatisticsDataReaderServiceParams {
    [DataMember]
    public DateTimeOffset StartDt { get; set; }
    [DataMember]
    public DateTimeOffset EndDt { get; set; }
    [DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember]
    public required string QueueDnStr { get; set; }
    [DataMember]
    public required string WaitInterval { get; set; }
}
