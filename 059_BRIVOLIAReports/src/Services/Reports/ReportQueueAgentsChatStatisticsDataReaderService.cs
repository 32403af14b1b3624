/*
 * Builds the queue agent chat statistics report and writes its rows as CSV. JSON parameters are
 * read and their start and end resolved into a period. ApplyVisibilityFilter maps the numeric
 * participant type to a channel name and calls a database function for the chosen queues. A group
 * tenant then only keeps rows for queues it can see. GetCsvStream runs these through the shared
 * GetReport helper, and GetCsvLine emits queue, agent and the two counts.
 */
using Autofac;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Reports.Models;

namespace _BRIVOLIA.Reports.Services.Reports;

public class ReportQueueAgentsChatStatisticsDataReaderService(
    ReportOptions Options,
    Services.DB.AppDbContext DbContext,
    ITenant Tenant) : IReportDataReaderService,
    IReport<Models.XQueueAgentsChatStatistics, ReportQueueAgentsChatStatisticsDataReaderServiceParams>
{
    public string CsvFileName => "queue_agents_chat_statistics.csv";

    public string CsvHeaderColumnNames => "Queue,Agent,Answered,Dealt With";

    public IQueryable<Models.XQueueAgentsChatStatistics> ApplyVisibilityFilter(
        ReportQueueAgentsChatStatisticsDataReaderServiceParams p)
    {

        // The numbers 1 to 4 pick a single channel, so 4 gives "whatsapp". Zero, a negative value
        // or any other number asks for all channels.
        var participantType = p.ParticipantType switch
        {
            1 => "facebook",
            2 => "smsrcs",
            3 => "webrtc",
            4 => "whatsapp",
            _ => "all"
        };

        // Every hole becomes a database parameter. The queue list string is passed to the function
        // as given.
        FormattableString queryText = $"""

                                       SELECT *
                                       FROM fn_rpt__queue_agent_chat_stat(
                                           queue_dn_str := {p.QueueDnStr},
                                           start_dt := {p.StartDt},
                                           end_dt := {p.EndDt},
                                           participant := {participantType}
                                       ) AS t
                                       ORDER BY t.queue_display_name, t.dn_display_name
                                       """;

        // A common tenant receives every row unfiltered.
        if (Tenant is CommonTenant) return DbContext.QueueAgentsChatStatistics.FromSqlInterpolated(queryText);
        if (Tenant is GroupTenant) {
            // Numbers of the queues this tenant can see. A row survives only when its Queue column
            // is one of them.
            string[] queues = Tenant.GetAll<Queue>().Select(q => q.Number).ToArray();
            return DbContext.QueueAgentsChatStatistics.FromSqlInterpolated(queryText).Where(t => queues.Contains(t.Queue));
        }

        // Other tenant kinds get an empty report.
        return Enumerable.Empty<Models.XQueueAgentsChatStatistics>().AsQueryable();
    }

    public Task<(MemoryStream? Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate,
        TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // No extra ordering is passed here, unlike the extension statistics service.
        return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate),
            clientTimeZoneInfo, Options, cancellationToken);
    }

    /// <summary>
    /// Missing display names become empty fields and missing counts become 0. Each field is
    /// CSV-escaped before the comma join.
    /// </summary>
    public string GetCsvLine(Models.XQueueAgentsChatStatistics row, TimeZoneInfo clientTimeZoneInfo)
    {
        var separator = ",";

        var values = new[]
        {
            row.QueueDisplayName ?? "",
            row.DnDisplayName ?? "",
            row.AnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            row.DealtWithCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
        };

        return string.Join(separator, values.Select(item => item.EscapeForCSV()));
    }

    private ReportQueueAgentsChatStatisticsDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
    {
        // A JSON null gives null and leads to InvalidParamsException.
        var parameters =
            JsonSerializer.Deserialize<ReportQueueAgentsChatStatisticsDataReaderServiceParams>(serializedParams);

        if (parameters != null)
        {
            // A missing range type counts as Custom. The resolved start and end replace the values
            // read from JSON before the query runs.
            var (dtFromUtc, dtToUtc) =
                ReportDataReaderServiceBase.GetPeriodFromTo(
                    parameters.DateRangeType ?? XReportDateRangeType.Custom,
                    parameters.StartDt,
                    parameters.EndDt,
                    timeZoneInfo,
                    referenceDate);

            parameters.StartDt = dtFromUtc;
            parameters.EndDt = dtToUtc;

            return parameters;
        }

        throw new Exceptions.InvalidParamsException();
    }
}

[System.Runtime.Serialization.DataContract(Name = "ReportAbandonedQueueCallsDataReaderServiceParams")]
public class ReportQueueAgentsChatStatisticsDataReaderServiceParams
{
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset StartDt { get; set; }
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset EndDt { get; set; }
    [System.Runtime.Serialization.DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [System.Runtime.Serialization.DataMember]
    public string ClientTimeZone { get; set; } = "";
    /// <summary>
    /// Being required, this must be present in the JSON, or System.Text.Json refuses to
    /// deserialize.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public required string QueueDnStr { get; set; }
    [System.Runtime.Serialization.DataMember]
    public int ParticipantType { get; set; }
}
