/*
 * Builds the team queue statistics report, one row per queue with agent count, received and
 * serviced calls and talk time, and writes each row as a CSV line. GetCsvStream resolves the JSON
 * parameters and the reporting period, then passes them with the client time zone and options to
 * GetReport without a custom ordering. ApplyVisibilityFilter builds the database query from the
 * tenant's members and observers and the wait interval. GetCsvLine cuts the combined queue label
 * in Dn down to the queue name shown in the file.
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

namespace _BRIVOLIA.Reports.Services.Reports
{
    public class ReportQueueTeamGeneralStatisticsDataReaderService : IReportDataReaderService, IReport<XTeamQueueGeneralStatistics, ReportQueueTeamGeneralStatisticsDataReaderServiceParams>
    {
        private ReportOptions options;
        private AppDbContext dbContext;
        private ITenant tenant;

        public ReportQueueTeamGeneralStatisticsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            options = Options; 
            dbContext = DbContext;
            tenant = Tenant;
        }

        public string CsvFileName => "team_queue_general_statistics.csv";

        /// <summary>
        /// Column order must match the items built in GetCsvLine.
        /// </summary>
        public string CsvHeaderColumnNames => "Queue,Agents in Team,Number of Calls Received,Number of Calls Serviced,Number of Calls Unanswered,Total Talk Time,Average Talk Time";

        public IQueryable<XTeamQueueGeneralStatistics> ApplyVisibilityFilter(ReportQueueTeamGeneralStatisticsDataReaderServiceParams parameters)
        {
            // A wait interval that TimeSpan cannot parse produces an empty report instead of an
            // error.
            if (!TimeSpan.TryParse(parameters.WaitInterval, out TimeSpan waitIntervalAsTimeSpan))
            {
                // Return empty queryable
                return Enumerable.Empty<XTeamQueueGeneralStatistics>().AsQueryable();
            }

            // With no participant lists there is nothing the tenant may see, so the empty result
            // at the end is returned.
            var dns = tenant.GetParticipantDNsForReports(true, true, false);

            if (dns is not null)
            {
                // The extra queue_dn_number column takes the text before the first " - " in the
                // combined label, so "800 - Sales" gives "800"; the group tenant filter compares
                // that value with queue numbers.
                FormattableString query = $@"
                SELECT
                    LEFT(t.dn, POSITION(' - ' IN t.dn) - 1) AS queue_dn_number,
                    t.*
                FROM call_cent_queue_team_proc(
                    queue_dn_str := {parameters.QueueDnStr},
                    start_dt := {parameters.StartDt},
                    end_dt := {parameters.EndDt},
                    wait_interval := {waitIntervalAsTimeSpan},
                    members := {dns.Value.MDSScope},
                    observers := {dns.Value.ExcludeScope}
                ) AS t";

                // A common tenant keeps every row the function returns for its members and
                // observers, in the order the function produces.
                if (tenant is CommonTenant)
                {

                    return dbContext.TeamQueueGeneralStatistics
                    .FromSqlInterpolated(query);
                }

                if (tenant is GroupTenant)
                {
                    // Queue numbers from the tenant configuration restrict a group tenant to its
                    // own queues; the Contains check is translated into the database query.
                    var queues = tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                    return dbContext.TeamQueueGeneralStatistics
                    .FromSqlInterpolated(query)
                    .Where(t => queues.Contains(t.QueueDnNumber));
                }
            }

            return Enumerable.Empty<XTeamQueueGeneralStatistics>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            ReportQueueTeamGeneralStatisticsDataReaderServiceParams reportParams = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);

            return this.GetReport(reportParams, clientTimeZoneInfo, options, cancellationToken);
        }

        /// <summary>
        /// The queue column keeps what follows the first "- " in Dn, so "800 - Sales" yields
        /// "Sales". Counts default to zero, and unanswered is received minus answered. Average talk
        /// time divides total talk time by answered calls, or by 1 when there are none, so 01:00:00
        /// with 0 answered stays 01:00:00.
        /// </summary>
        public string GetCsvLine(XTeamQueueGeneralStatistics row, TimeZoneInfo clientTimeZoneInfo)
        {
            const string separator = ",";

            string[] items = {
                row.Dn == null? "" : row.Dn.Substring(row.Dn.IndexOf("- ", StringComparison.Ordinal) + 2, row.Dn.Length - (row.Dn.IndexOf("- ", StringComparison.Ordinal) + 2)),
                (row.AgentsInQueueCount ?? 0).ToString(CultureInfo.InvariantCulture),
                (row.ReceivedCount ?? 0).ToString(CultureInfo.InvariantCulture),
                (row.AnsweredCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ((row.ReceivedCount ?? 0) - (row.AnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
                row.TotalTalkTime.ToFullHoursMinutesSecondsString(),
                ((row.TotalTalkTime ?? TimeSpan.Zero) / (row.AnsweredCount > 0 ?  (row.AnsweredCount ?? 1) : 1)).ToFullHoursMinutesSecondsString(),
            };

            return string.Join(separator, items.Select(item => item.EscapeForCSV()));
        }

        private ReportQueueTeamGeneralStatisticsDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            // Get user params
            ReportQueueTeamGeneralStatisticsDataReaderServiceParams? reportParams;
            // QueueDnStr and WaitInterval are required members, so JSON without them throws during
            // deserialization.
            reportParams = JsonSerializer.Deserialize<ReportQueueTeamGeneralStatisticsDataReaderServiceParams>(serializedParams);

            // A JSON null body leads to InvalidParamsException; without a DateRangeType the Custom
            // type is used to resolve StartDt and EndDt.
            if (reportParams != null)
            {
                // Overwrite dates depending on date range type
                var (startDt, endDt) = ReportDataReaderServiceBase.GetPeriodFromTo(reportParams.DateRangeType ?? XReportDateRangeType.Custom, reportParams.StartDt, reportParams.EndDt, timeZoneInfo, referenceDate);
                // The resolved start and end replace the requested values before the query is
                // built.
                reportParams.StartDt = startDt;
                reportParams.EndDt = endDt;

                return reportParams;
            }
            throw new InvalidParamsException();
        }
    }
    [DataContract(Name = "ReportQueueTeamGeneralStatisticsDataReaderServiceParams")]
    public class ReportQueueTeamGeneralStatisticsDataReaderServiceParams
    {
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
}
