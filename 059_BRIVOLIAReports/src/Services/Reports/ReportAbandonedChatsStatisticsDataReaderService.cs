/*
 * Builds the CSV of chats that reached a queue and were never answered, from
 * fn_rpt__abandoned_chats with the requested queues, period and participant kind (0 all, 1
 * external visitors, 2 internal users) and the tenant's members and observers. A group tenant sees
 * only its own queues.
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
using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.Reports;

/// <summary>
/// Answers for the tenant it is built with. The report writer asks ApplyVisibilityFilter for the
/// rows and GetCsvLine for each one, under the header below.
/// </summary>
public class ReportAbandonedChatsStatisticsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
    : IReportDataReaderService, IReport<XAbandonedChatsStatistics, ReportAbandonedChatsStatisticsDataReaderServiceParams>
{
    public string CsvFileName => "abandoned_chats.csv";

    /// <summary>
    /// Nine columns, in the order of the items GetCsvLine builds.
    /// </summary>
    public string CsvHeaderColumnNames => "Date,Queue,Source,Name,Number,Email,Message,Dealt With,Abandoned";

    public IQueryable<XAbandonedChatsStatistics> ApplyVisibilityFilter(ReportAbandonedChatsStatisticsDataReaderServiceParams p)
    {
        // A null result leaves every tenant with no rows.
        var dns = Tenant.GetParticipantDNsForReports(true, true, false);
        if (dns is not null)
        {
            // FromSqlInterpolated sends each interpolated value as a database parameter, not as
            // SQL text. The arguments are passed by name, so their order does not matter. The SQL
            // sorts the newest request first, and since GetCsvStream gives GetReport no ordering
            // of its own, this sort decides which rows pass the row limit.
            FormattableString query = $@"
                SELECT *
                FROM fn_rpt__abandoned_chats(
                    quednstr := {p.QueueDnStr},
                    startdt := {p.StartDt},
                    enddt := {p.EndDt},
                    participant_type := {p.ParticipantType},
                    members := {dns.Value.MDSScope},
                    observers := {dns.Value.ExcludeScope}
                ) AS t
                ORDER BY t.date_of_request DESC";
            if (Tenant is CommonTenant)
                return DbContext.AbandonedChatsStatistics.FromSqlInterpolated(query);
            if (Tenant is GroupTenant)
            {
                // Numbers of the queues the group tenant holds. With none, Contains never matches
                // and the report is empty. The Where is added on top of the SQL call.
                var queues = Tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                return DbContext.AbandonedChatsStatistics.FromSqlInterpolated(query).Where(t => queues.Contains(t.QueueNo));
            }
        }
        // Reached for a null participant list and for any tenant that is neither common nor group.
        return Enumerable.Empty<XAbandonedChatsStatistics>().AsQueryable();
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // StartDt and EndDt are replaced by the UTC period of the range type before the SQL call
        // sees them.
        var p = JsonSerializer.Deserialize<ReportAbandonedChatsStatisticsDataReaderServiceParams>(serializedParams) ?? throw new InvalidParamsException();
        (p.StartDt, p.EndDt) = ReportDataReaderServiceBase.GetPeriodFromTo(p.DateRangeType ?? XReportDateRangeType.Custom, p.StartDt, p.EndDt, clientTimeZoneInfo, referenceDate);
        return this.GetReport(p, clientTimeZoneInfo, Options, cancellationToken);
    }

    public string GetCsvLine(XAbandonedChatsStatistics row, TimeZoneInfo clientTimeZoneInfo)
    {
        // The stored date is taken as UTC before conversion to client time, and a null date leaves
        // the cell empty. The queue shows as "number name", or the number alone when the name is
        // empty.
        string[] items =
        {
            row.DateOfRequest is { } date ? DateTime.SpecifyKind(date, DateTimeKind.Utc).ToClientTime(clientTimeZoneInfo).ToString(Options.ReportDateTimeFormat) : "",
            string.IsNullOrEmpty(row.QueueDisplayName) ? row.QueueNo ?? "" : $"{row.QueueNo} {row.QueueDisplayName}",
            row.Source ?? "",
            row.ParticipantName ?? "",
            row.ParticipantNumber ?? "",
            row.ParticipantEmail ?? "",
            row.ParticipantMessage ?? "",
            row.ReasonForDealtWith ?? "",
            row.ReasonForAbandoned ?? "",
        };
        return string.Join(",", items.Select(item => item.EscapeForCSV()));
    }
}

[DataContract(Name = "ReportAbandonedChatsStatisticsDataReaderServiceParams")]
public class ReportAbandonedChatsStatisticsDataReaderServiceParams
{
    [DataMember] public DateTimeOffset StartDt { get; set; }
    [DataMember] public DateTimeOffset EndDt { get; set; }
    [DataMember] public XReportDateRangeType? DateRangeType { get; set; }
    /// <summary>
    /// Required, so a JSON text without it does not deserialize.
    /// </summary>
    [DataMember] public required string QueueDnStr { get; set; }
    /// <summary>
    /// Left out of the JSON, it is 0.
    /// </summary>
    [DataMember] public int ParticipantType { get; set; }
    [DataMember] public string ClientTimeZone { get; set; } = "";
}
