/*
 * Builds the per-agent queue performance report for a tenant and writes each row as a CSV line.
 * GetCsvStream deserializes the JSON parameters and resolves the reporting period from the date
 * range type and client time zone. It then passes the parameters, time zone and options to
 * GetReport, along with an ordering by queue display name and then extension number.
 * ApplyVisibilityFilter supplies the database query, shaped by the tenant kind, its members and
 * observers and the wait interval. GetCsvLine formats one row to match CsvHeaderColumnNames.
 */
using System.Globalization;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using System.Runtime.Serialization;
using System.Text.Json;

namespace _BRIVOLIA.Reports.Services.Reports{
    public class ReportQueuePerformanceOverviewDataReaderService : IReportDataReaderService, IReport<XQueuePerformanceOverview, ReportQueuePerformanceOverviewDataReaderServiceParams>
    {
		private ReportOptions options;
        private AppDbContext dbContext;
        private ITenant tenant;

        public ReportQueuePerformanceOverviewDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            options = Options;
            dbContext = DbContext;
            tenant = Tenant;
        }

        public string CsvFileName => "queue_performance.csv";

        /// <summary>
        /// The nine names must keep the order of the items built in GetCsvLine, so adding or moving
        /// a column means changing both.
        /// </summary>
        public string CsvHeaderColumnNames => "Queue,Extension,Queue Received Calls,Queue Serviced Calls,Queue Unanswered Calls,Extension Serviced Calls,Extension Polls,Talk Time,Average Talk Time";

        public IQueryable<XQueuePerformanceOverview> ApplyVisibilityFilter(ReportQueuePerformanceOverviewDataReaderServiceParams parameters)
        {
            // An unparsable wait interval yields an empty report rather than an exception; a value
            // such as "00:00:20" becomes a 20-second TimeSpan for the database function.
            if (!TimeSpan.TryParse(parameters.WaitInterval, out TimeSpan waitIntervalAsTimeSpan))
            {
                // Return empty queryable
                return Enumerable.Empty<XQueuePerformanceOverview>().AsQueryable();
            }

            // A null result means the tenant exposes no participants, so control skips to the
            // empty result at the end.
            var dns = tenant.GetParticipantDNsForReports(true, true, false);

            if (dns is not null)
            {
                // FromSqlInterpolated sends each interpolated value as a database parameter, so
                // the period, queue list, interval, members and observers never become part of the
                // SQL text.
                FormattableString query = $@"
                SELECT *
                FROM call_cent_get_extensions_statistics_by_queues_extended(
                    period_from := {parameters.PeriodFrom},
                    period_to := {parameters.PeriodTo},
                    queue_dns := {parameters.QueueDns},
                    wait_interval := {waitIntervalAsTimeSpan},
                    members := {dns.Value.MDSScope},
                    observers := {dns.Value.ExcludeScope}
                ) AS t";

                if (tenant is CommonTenant)
                {

                    return dbContext.QueuePerformanceOverview
                    .FromSqlInterpolated(query)
                    .OrderBy(t => t.QueueDisplayName)
                    .ThenBy(t => t.ExtensionDn);
                }

                if (tenant is GroupTenant)
                {
                    // A group tenant is further limited to its own queue numbers; the captured
                    // array lets the Contains check against QueueDn run in the database.
                    var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                    return dbContext.QueuePerformanceOverview
                    .FromSqlInterpolated(query)
                    .Where(t => queues.Contains(t.QueueDn))
                    .OrderBy(t => t.QueueDisplayName)
                    .ThenBy(t => t.ExtensionDn);
                }
            }

            // Any other tenant kind gets no rows.
            return Enumerable.Empty<XQueuePerformanceOverview>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            ReportQueuePerformanceOverviewDataReaderServiceParams reportParams = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);

            return this.GetReport(reportParams, clientTimeZoneInfo, options, queue => queue.OrderBy(t => t.QueueDisplayName).ThenBy(t => t.ExtensionDn), cancellationToken);
        }

        /// <summary>
        /// Missing counts and talk time count as zero. Unanswered is received minus answered, so 12
        /// received and 9 answered gives 3. Average talk time divides total talk time by the
        /// extension's answered count, or by 1 when that count is null or zero, so 00:10:00 over 4
        /// calls gives 00:02:30.
        /// </summary>
        public string GetCsvLine(XQueuePerformanceOverview row, TimeZoneInfo clientTimeZoneInfo)
        {
            const string separator = ",";
            string[] items = {
                row.QueueDisplayName ?? "",
                row.ExtensionDisplayName ?? "",
                (row.QueueReceivedCount ?? 0).ToString(CultureInfo.InvariantCulture),
                (row.QueueAnsweredCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ((row.QueueReceivedCount ?? 0) - (row.QueueAnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
                (row.ExtensionAnsweredCount ?? 0).ToString(CultureInfo.InvariantCulture),
                (row.ExtensionDroppedCount ?? 0).ToString(CultureInfo.InvariantCulture),
                row.TalkTime.ToFullHoursMinutesSecondsString(),
                ((row.TalkTime ?? TimeSpan.Zero) / (row.ExtensionAnsweredCount > 0 ? (row.ExtensionAnsweredCount ?? 1) : 1)).ToFullHoursMinutesSecondsString()
            };

            return string.Join(separator, items.Select(item => item.EscapeForCSV()));
        }

        private ReportQueuePerformanceOverviewDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            // Get user params
            ReportQueuePerformanceOverviewDataReaderServiceParams? reportParams;
            // Deserialization throws a JsonException when QueueDns or WaitInterval is absent,
            // because both are required members.
            reportParams = JsonSerializer.Deserialize<ReportQueuePerformanceOverviewDataReaderServiceParams>(serializedParams);

            // A JSON literal null deserializes to null and ends in InvalidParamsException; a
            // missing DateRangeType is treated as Custom when resolving the period.
            if (reportParams != null)
            {
                // Overwrite dates depending on date range type
                var (periodFrom, periodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(reportParams.DateRangeType ?? XReportDateRangeType.Custom, reportParams.PeriodFrom, reportParams.PeriodTo, timeZoneInfo, referenceDate);
                // The resolved bounds replace the requested ones, so the query always runs on the
                // computed period.
                reportParams.PeriodFrom = periodFrom;
                reportParams.PeriodTo = periodTo;

                return reportParams;
            }
            throw new InvalidParamsException();
        }
    }
    [DataContract(Name = "ReportQueuePerformanceOverviewDataReaderServiceParams")]
    public class ReportQueuePerformanceOverviewDataReaderServiceParams
    {
        [DataMember]
        public DateTimeOffset PeriodFrom { get; set; }
        [DataMember]
        public DateTimeOffset PeriodTo { get; set; }
        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }
        [DataMember]
        public required string QueueDns { get; set; }
        [DataMember]
        public required string WaitInterval { get; set; }
    }
}
