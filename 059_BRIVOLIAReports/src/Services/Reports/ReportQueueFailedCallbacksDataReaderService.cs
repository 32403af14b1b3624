/*
 * Produces the failed callbacks CSV, listing each failed callback's call time, queue, callback
 * number and ringing time, newest first. GetCsvStream deserializes the JSON parameters and
 * resolves the date range, then calls the IReport GetReport method with the report options.
 * ApplyVisibilityFilter runs callcent_callbackfailed with the tenant's member and observer DNs and
 * limits group tenants to their own queues. GetCsvLine is the only place here that uses the
 * client's time zone, to show call times.
 */
using ExtensionUtils;

namespace _BRIVOLIA.Reports.Services.Reports;

using Extensions;
using Services.DB;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using Exceptions;
using Models;
using global::ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;

public class ReportQueueFailedCallbacksDataReaderService(
    ReportOptions Options,
    AppDbContext DbContext,
    ITenant Tenant
    ) : IReportDataReaderService, IReport<XQueueFailedCallbacks, ReportQueueFailedCallbacksDataReaderServiceParams> {
    private ReportOptions options = Options;
    private AppDbContext dbContext = DbContext;
    private ITenant tenant = Tenant;

    public string CsvFileName => "queue_failed_callbacks.csv";

    public string CsvHeaderColumnNames => "Call Time,Queue,Callback Number,Ringing Time";

    public IQueryable<XQueueFailedCallbacks> ApplyVisibilityFilter(ReportQueueFailedCallbacksDataReaderServiceParams parameters) {
        // When the tenant yields no participant DNs, no SQL runs and an empty result is returned.
        var participants = tenant.GetParticipantDNsForReports(true, true, false);
        if (participants != null) {
            // This function's argument names (quednstr, startdt, enddt) have no underscores.
            // queue_dn_number is the text before ' - ' in dn and is used only by the group filter.
            // Sorting by calltime DESC puts the newest failure first.
            FormattableString sql =
                $@"
                SELECT
                    t.*,
                    LEFT(t.dn, POSITION(' - ' IN t.dn) - 1) AS queue_dn_number
                FROM callcent_callbackfailed(
                    quednstr := {parameters.QueueDnStr},
                    startdt := {parameters.StartDt},
                    enddt := {parameters.EndDt},
                    members := {participants.Value.Item1},
                    observers := {participants.Value.Item2}
                ) AS t
                ORDER BY t.calltime DESC";
            // Unmatched tenant kinds fall through to the empty result.
            switch (tenant) {
                case CommonTenant:
                    return dbContext.QueueFailedCallbacks.FromSqlInterpolated(sql);
                case GroupTenant:
                    // The array of group queue numbers lets EF Core translate Contains into a
                    // filter on queue_dn_number.
                    var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                    return dbContext.QueueFailedCallbacks.FromSqlInterpolated(sql)
                        .Where(t => queues.Contains(t.QueueDnNumber));
            }
        }
        return Enumerable.Empty<XQueueFailedCallbacks>().AsQueryable();
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams,
        DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken) {
        var p = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);
        return (this as IReport<XQueueFailedCallbacks, ReportQueueFailedCallbacksDataReaderServiceParams>).GetReport(p, clientTimeZoneInfo, options, cancellationToken);
    }

    /// <summary>
    /// A null CallTime prints empty. Otherwise it is moved into the client's zone and formatted
    /// with options.ReportDateTimeFormat. Dn is written whole, including its number prefix.
    /// </summary>
    public string GetCsvLine(XQueueFailedCallbacks row, TimeZoneInfo clientTimeZoneInfo) {
        return string.Join(",",
            new string[] {
                row.CallTime?.ToClientTime(clientTimeZoneInfo).ToString(options.ReportDateTimeFormat) ?? "", // Call Time
                row.Dn ?? "", // Queue
                row.CallbackNo ?? "", // Callback Number
                row.RingTime.ToFullHoursMinutesSecondsString() // Ring Time
            }
                .Select(item => item.EscapeForCSV()));
    }

    /// <summary>
    /// Null deserialization throws InvalidParamsException. A missing DateRangeType counts as
    /// Custom. StartDt and EndDt are overwritten with the resolved period, so the SQL always
    /// receives concrete bounds.
    /// </summary>
    private ReportQueueFailedCallbacksDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate) {
        var parameters = JsonSerializer.Deserialize<ReportQueueFailedCallbacksDataReaderServiceParams>(serializedParams);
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
/// ClientTimeZone defaults to empty. Times are converted with the clientTimeZoneInfo argument
/// instead.
/// </summary>
[DataContract(Name = "ReportQueueFailedCallbacksDataReaderServiceParams")]
public class ReportQueueFailedCallbacksDataReaderServiceParams {
    [DataMember]
    public DateTimeOffset StartDt { get; set; }
    [DataMember]
    public DateTimeOffset EndDt { get; set; }
    [DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember]
    public required string QueueDnStr { get; set; }
    [DataMember]
    public string ClientTimeZone { get; set; } = "";
}
