/*
 * Produces the per-queue chat performance CSV: agents in team, incoming, answered and abandoned
 * chats for one channel or all channels. GetCsvStream deserializes the JSON parameters and
 * resolves the date range, then passes them to the IReport GetReport method with the report
 * options. ApplyVisibilityFilter maps the numeric channel to the name that
 * fn_rpt__queue_chat_performance expects. It then limits rows by tenant kind, and GetCsvLine
 * formats each row.
 */
using ExtensionUtils;

namespace _BRIVOLIA.Reports.Services.Reports;

using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text.Json;
using Exceptions;
using Models;
using Services.DB;
using global::ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;

public class ReportQueueChatPerformanceDataReaderService(
    ReportOptions Options,
    AppDbContext DbContext,
    ITenant Tenant
    ) : IReportDataReaderService, IReport<XQueueChatPerformance, ReportQueueChatPerformanceDataReaderServiceParams> {
    private ReportOptions options = Options;
    private AppDbContext dbContext = DbContext;
    private ITenant tenant = Tenant;

    public string CsvFileName => "queue_chat_performance.csv";

    public string CsvHeaderColumnNames => "Queue,Agents In Team,Incoming,Answered,Abandoned";

    public IQueryable<XQueueChatPerformance> ApplyVisibilityFilter(ReportQueueChatPerformanceDataReaderServiceParams p) {
        // ParticipantType picks the channel name sent to the SQL function, for example 4 gives
        // "whatsapp". The default 0 and any unlisted number give "all".
        var participant = p.ParticipantType switch {
            1 => "facebook",
            2 => "smsrcs",
            3 => "webrtc",
            4 => "whatsapp",
            _ => "all",
        };
        // This query takes no member or observer lists, so the tenant switch below is the only
        // visibility limit. The values are bound as SQL parameters.
        FormattableString sql =
            $@"
                SELECT *
                FROM fn_rpt__queue_chat_performance(
                    queue_dn_str := {p.QueueDnStr},
                    start_dt := {p.StartDt},
                    end_dt := {p.EndDt},
                    participant := {participant}
                )";
        switch (tenant) {
            case CommonTenant:
                return dbContext.QueueChatPerformance.FromSqlInterpolated(sql);
            // For a group tenant, only rows whose Queue value equals one of the group's queue
            // numbers are kept. The numbers are loaded into an array so the Contains can be
            // translated.
            case GroupTenant:
                var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                return dbContext.QueueChatPerformance.FromSqlInterpolated(sql)
                    .Where(t => queues.Contains(t.Queue));
        }
        // Tenant kinds other than Common and Group get no rows.
        return Enumerable.Empty<XQueueChatPerformance>().AsQueryable();
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams,
        DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken) {
        var p = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);
        return (this as IReport<XQueueChatPerformance, ReportQueueChatPerformanceDataReaderServiceParams>).GetReport(p, clientTimeZoneInfo, options, cancellationToken);
    }

    /// <summary>
    /// Null counts are written as "0" and a null display name as empty. Each field is CSV-escaped
    /// before the comma join.
    /// </summary>
    public string GetCsvLine(XQueueChatPerformance row, TimeZoneInfo clientTimeZoneInfo) {
        return string.Join(",",
            new string[] {
                    row.QueueDisplayName ?? "",
                    row.QuantityAgents?.ToString(CultureInfo.InvariantCulture) ?? "0",
                    row.IncomingCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
                    row.AnsweredCount?.ToString(CultureInfo.InvariantCulture) ?? "0",
                    row.AbandonedCount?.ToString(CultureInfo.InvariantCulture) ?? "0"
            }
            .Select(item => item.EscapeForCSV()));
    }

    /// <summary>
    /// Null deserialization throws InvalidParamsException. A missing DateRangeType is treated as
    /// Custom. The caller's StartDt and EndDt are replaced by the range resolved in the client's
    /// zone against referenceDate.
    /// </summary>
    private ReportQueueChatPerformanceDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate) {
        var parameters = JsonSerializer.Deserialize<ReportQueueChatPerformanceDataReaderServiceParams>(serializedParams);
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
/// ClientTimeZone defaults to empty. The zone actually used comes from the clientTimeZoneInfo
/// argument of GetCsvStream.
/// </summary>
[DataContract(Name = "ReportQueueChatPerformanceDataReaderServiceParams")]
public class ReportQueueChatPerformanceDataReaderServiceParams {
    [DataMember]
    public DateTimeOffset StartDt { get; set; }
    [DataMember]
    public DateTimeOffset EndDt { get; set; }
    [DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember]
    public required string QueueDnStr { get; set; }
    [DataMember]
    public int ParticipantType { get; set; } = 0;
    [DataMember]
    public string ClientTimeZone { get; set; } = "";
}
