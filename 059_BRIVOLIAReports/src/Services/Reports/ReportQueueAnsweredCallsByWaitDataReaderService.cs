/*
 * Builds the report of queue calls answered within a given wait time and writes it as CSV. The
 * wait limit arrives as text and is parsed before any query. Member and observer lists come from
 * the tenant and go, with the queue list and period, into a database function. Results are newest
 * first, and a group tenant only keeps rows for its visible queues. GetCsvLine converts the call
 * and answer times to the client's time zone.
 */
using System.Globalization;
using System.Text.Json;
using Autofac;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Extensions;

namespace _BRIVOLIA.Reports.Services.Reports;

public class ReportQueueAnsweredCallsByWaitDataReaderService(
    ReportOptions Options,
    Services.DB.AppDbContext DbContext,
    ITenant Tenant) : IReportDataReaderService, IReport<Models.XQueueAnsweredCallsByWaitTime, ReportQueueAnsweredCallsByWaitDataReaderServiceParams>
{
    public string CsvFileName => "queue_answered_calls_by_wait_time.csv";

    public string CsvHeaderColumnNames => "Queue,Call Time,Destination,Caller ID,Ringing,Answer Time,Sentiment";

    public IQueryable<Models.XQueueAnsweredCallsByWaitTime> ApplyVisibilityFilter(
        ReportQueueAnsweredCallsByWaitDataReaderServiceParams parameters)
    {
        // An AnswerInterval that does not parse as a TimeSpan yields an empty report without
        // touching the database. For example, "00:00:20" parses to 20 seconds and is passed as
        // answt.
        if (!TimeSpan.TryParse(parameters.AnswerInterval, out var interval))
            return Enumerable.Empty<Models.XQueueAnsweredCallsByWaitTime>().AsQueryable();

        // May return null, in which case the report is empty. Otherwise Item1 holds the member
        // list and Item2 the observer list.
        var groupDNsStr = Tenant.GetParticipantDNsForReports(true, true, false);
        
        if (groupDNsStr is { } groupDNsStrValue)
        {
            // The extra dn_number column holds the text before the first " - " in dn, so "800 -
            // Sales" gives "800". The group tenant filter below compares against it.
            FormattableString queryText = $"""

                                           SELECT
                                               t.*,
                                               LEFT(t.dn, POSITION(' - ' IN t.dn) - 1) AS dn_number
                                           FROM callcent_qteamwaitansw(
                                               quednstr := {parameters.QueueDnStr},
                                               startdt := {parameters.StartDt},
                                               enddt := {parameters.EndDt},
                                               answt := {interval},
                                               members := {groupDNsStrValue.Item1},
                                               observers := {groupDNsStrValue.Item2}
                                           ) AS t
                                           ORDER BY t.dn, t.calltime DESC
                                           """;

            // The result is re-ordered by call time, newest first.
            if (Tenant is CommonTenant)
                return DbContext.QueueAnsweredCallsByWaitTime
                    .FromSqlInterpolated(queryText)
                    .OrderByDescending(t => t.CallTime)
                    .AsQueryable();
            if (Tenant is GroupTenant)
            {
                // Numbers of the queues this tenant can see. They are compared with the dn_number
                // prefix, not the full dn text.
                string[] queues = Tenant.GetAll<Queue>().Select(q => q.Number).ToArray();
                return DbContext.QueueAnsweredCallsByWaitTime.FromSqlInterpolated(queryText)
                    .Where(t => queues.Contains(t.DnNumber)).OrderByDescending(t => t.CallTime)
                    .AsQueryable();
            }
        }

        return Enumerable.Empty<Models.XQueueAnsweredCallsByWaitTime>().AsQueryable();
    }

    public Task<(MemoryStream? Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate,
        TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // Parameters are resolved before the query is built, so a bad interval or null JSON is
        // dealt with first.
        return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate),
            clientTimeZoneInfo, Options, cancellationToken);
    }

    /// <summary>
    /// Values follow the header order, so Dn fills Queue and Source fills Caller ID. A missing time
    /// becomes an empty field.
    /// </summary>
    public string GetCsvLine(Models.XQueueAnsweredCallsByWaitTime row, TimeZoneInfo clientTimeZoneInfo)
    {
        var separator = ",";

        var values = new[]
        {
            row.Dn ?? "",
            row.CallTime == null
                ? ""
                : row.CallTime.Value.ToClientTime(clientTimeZoneInfo).ToString(Options.ReportDateTimeFormat),
            row.Destination ?? "",
            row.Source ?? "",
            row.RingTime.ToFullHoursMinutesSecondsString(),
            row.AnsweredTime == null
                ? ""
                : row.AnsweredTime.Value.ToClientTime(clientTimeZoneInfo).ToString(Options.ReportDateTimeFormat),
            row.SentimentScore?.ToString(CultureInfo.InvariantCulture) ?? ""
        };

        return string.Join(separator, values.Select(item => item.EscapeForCSV()));
    }

    private ReportQueueAnsweredCallsByWaitDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
    {
        // A JSON null gives null and ends in InvalidParamsException. Missing required members make
        // the deserializer throw.
        var parameters =
            JsonSerializer.Deserialize<ReportQueueAnsweredCallsByWaitDataReaderServiceParams>(serializedParams);

        if (parameters != null)
        {
            // A missing range type counts as Custom. The resolved start and end overwrite the
            // values read from JSON.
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

[System.Runtime.Serialization.DataContract(Name = nameof(ReportQueueAnsweredCallsByWaitDataReaderServiceParams))]
public class ReportQueueAnsweredCallsByWaitDataReaderServiceParams
{
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset StartDt { get; set; }
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset EndDt { get; set; }
    [System.Runtime.Serialization.DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [System.Runtime.Serialization.DataMember]
    public string ClientTimeZone { get; set; } = "";
    [System.Runtime.Serialization.DataMember]
    public required string QueueDnStr { get; set; }
    /// <summary>
    /// Text parsed as a TimeSpan in ApplyVisibilityFilter, where an unparsable value makes the
    /// report empty.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public required string AnswerInterval { get; set; }
}
