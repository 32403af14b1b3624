/*
 * Produces the queue callbacks CSV report, with received calls, callbacks and failed callbacks for
 * each queue. GetCsvStream turns the JSON parameters into a resolved date range and passes them
 * with the report options to the IReport GetReport method. ApplyVisibilityFilter builds the row
 * query from call_cent_callback_proc, scoped by the tenant's member and observer DNs, and
 * GetCsvLine formats one row. The parameter class at the end is the JSON shape that GetCsvStream
 * deserializes.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.Reports;

public class ReportQueueCallbacksDataReaderService(
    ReportOptions Options,
    AppDbContext DbContext,
    ITenant Tenant
    ) : IReportDataReaderService, IReport<XQueueCallbacks, ReportQueueCallbacksDataReaderServiceParams> {
    private ReportOptions options = Options;
    private AppDbContext dbContext = DbContext;
    private ITenant tenant = Tenant;

    public string CsvFileName => "queue_callbacks.csv";

    public string CsvHeaderColumnNames => "Queue,Calls Received,Callbacks,Failed Callbacks";

    public IQueryable<XQueueCallbacks> ApplyVisibilityFilter(ReportQueueCallbacksDataReaderServiceParams parameters) {
        // If the tenant returns no participant DNs, no query is built and the method ends with the
        // empty result.
        var participants = tenant.GetParticipantDNsForReports(true, true, false);
        if (participants != null) {
            // FromSqlInterpolated sends the interpolated values as SQL parameters. queue_dn_number
            // is the text before the first ' - ' in dn, so '800 - Sales' gives '800'. The group
            // filter below matches on that value.
            FormattableString sql =
                $@"
                SELECT
                    LEFT(t.dn, POSITION(' - ' IN t.dn) - 1) AS queue_dn_number,
                    t.*
                FROM call_cent_callback_proc(
                    queue_dn_str := {parameters.QueueDnStr},
                    start_dt := {parameters.StartDt},
                    end_dt := {parameters.EndDt},
                    members := {participants.Value.Item1},
                    observers := {participants.Value.Item2}
                ) AS t";
            // A tenant that is neither CommonTenant nor GroupTenant matches no case and gets the
            // empty result.
            switch (tenant) {
                case CommonTenant:
                    return dbContext.QueueCallbacks.FromSqlInterpolated(sql);
                case GroupTenant:
                    // The group's queue numbers are loaded into an array first, so EF Core can
                    // translate Contains into a condition over the function's rows.
                    var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                    return dbContext.QueueCallbacks.FromSqlInterpolated(sql)
                        .Where(t => queues.Contains(t.QueueDnNumber));
            }
        }
        return Enumerable.Empty<XQueueCallbacks>().AsQueryable();
    }

    /// <summary>
    /// Parameter extraction runs before any query, so bad JSON fails here without touching the
    /// database.
    /// </summary>
    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams,
        DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken) {
        var p = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);
        return (this as IReport<XQueueCallbacks, ReportQueueCallbacksDataReaderServiceParams>).GetReport(p, clientTimeZoneInfo, options, cancellationToken);
    }

    /// <summary>
    /// A null count is written as "0" and a null queue as empty. Each field is escaped on its own
    /// before joining, so a comma inside a queue name does not shift the columns.
    /// </summary>
    public string GetCsvLine(XQueueCallbacks row, TimeZoneInfo clientTimeZoneInfo) {
        return string.Join(",",
            new string[] {
                    row.Dn ?? "",
                    row.ReceivedCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
                    row.CallbacksCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
                    row.FailCallbacksCount?.ToString(CultureInfo.InvariantCulture) ?? "0"
            }
            .Select(item => item.EscapeForCSV()));
    }

    /// <summary>
    /// JSON that deserializes to null raises InvalidParamsException. Malformed JSON or a missing
    /// required QueueDnStr makes System.Text.Json throw instead. A missing DateRangeType counts as
    /// Custom, and StartDt and EndDt are overwritten with the period that GetPeriodFromTo resolves
    /// in the client's zone.
    /// </summary>
    private ReportQueueCallbacksDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate) {
        var parameters = JsonSerializer.Deserialize<ReportQueueCallbacksDataReaderServiceParams>(serializedParams);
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
/// System.Text.Json binds this class by property name and ignores the DataContract and DataMember
/// attributes.
/// </summary>
[DataContract(Name = "ReportQueueCallbacksDataReaderServiceParams")]
public class ReportQueueCallbacksDataReaderServiceParams {
    [DataMember]
    public DateTimeOffset StartDt { get; set; }
    [DataMember]
    public DateTimeOffset EndDt { get; set; }
    [DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember]
    public required string QueueDnStr { get; set; }
}
