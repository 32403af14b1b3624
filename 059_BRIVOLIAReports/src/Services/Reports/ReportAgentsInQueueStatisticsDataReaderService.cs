/*
 * Builds the per-agent queue statistics CSV export. GetCsvStream parses the JSON parameters and
 * resolves the StartDt and EndDt window, then passes the parameters to GetReport.
 * ApplyVisibilityFilter supplies a query over call_cent_queue_agent_proc, restricted to the
 * tenant's member and observer DNs. GetCsvLine writes one line of totals and means per result row.
 * Group tenants are narrowed further to their own queue numbers, and any failed precondition gives
 * an empty query instead of an exception.
 */
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using System.Runtime.Serialization;
using ExtensionUtils.Tenants;
using _BRIVOLIA.Reports.Extensions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ExtensionUtils;

namespace _BRIVOLIA.Reports.Services.Reports
{
    public class ReportAgentsInQueueStatisticsDataReaderService : IReportDataReaderService, IReport<XAgentsInQueueStatistics, ReportAgentsInQueueStatisticsDataReaderServiceParams>
    {
        private ReportOptions _options;

        private AppDbContext _dbContext;
        private readonly ITenant _tenant;

        public ReportAgentsInQueueStatisticsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "agents_in_queue_statistics.csv";

        public string CsvHeaderColumnNames => "Agent,Total Logged In Time,Calls Answered,% Calls Serviced,Calls Answered Per Hour,Ring Time Total,Ring Time Mean,Talk Time Total,Talk Time Mean";

        public IQueryable<XAgentsInQueueStatistics> ApplyVisibilityFilter(ReportAgentsInQueueStatisticsDataReaderServiceParams p)
        {
            TimeSpan queueWaitInterval;

            // WaitInterval defaults to an empty string, which never parses, so a request that
            // omits it produces an empty report rather than using a zero interval. "00:01:00"
            // would pass one minute to the function.
            if (!TimeSpan.TryParse(p.WaitInterval, out queueWaitInterval))
            {
                return Enumerable.Empty<XAgentsInQueueStatistics>().AsQueryable();
            }

            FormattableString sqlCommand;

            // A null result means the tenant supplied no DNs, and the method falls through to the
            // empty query.
            var tenantDNs = _tenant.GetParticipantDNsForReports(true, true, false);

            if (tenantDNs.HasValue)
            {
                // Every interpolated value is sent as a database parameter, and the function's
                // rows come back sorted by DN.
                sqlCommand = $@"
                SELECT * 
                FROM call_cent_queue_agent_proc(
                    queue_dn_str := {p.QueueDnStr},
                    start_dt := {p.StartDt},
                    end_dt := {p.EndDt},
                    wait_interval := {queueWaitInterval},
                    members := {tenantDNs.Value.MDSScope},
                    observers := {tenantDNs.Value.ExcludeScope}
                ) AS t
                ORDER BY t.dn
                ";

                if (_tenant is CommonTenant)
                {
                    return _dbContext
                        .AgentsInQueueStatistics
                        .FromSqlInterpolated(sqlCommand);
                }
                else if (_tenant is GroupTenant)
                {
                    // For group tenants, the filter is composed on top of the raw SQL and keeps
                    // only rows whose Queue is one of the tenant's queue numbers.
                    string[] queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                    return _dbContext
                    .AgentsInQueueStatistics
                    .FromSqlInterpolated(sqlCommand)
                    .Where(t => queues.Contains(t.Queue));
                }
            }

            return Enumerable.Empty<XAgentsInQueueStatistics>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, cancellationToken);
        }

        /// <summary>
        /// Numbers use the invariant culture, so the decimal separator is a point whatever the
        /// server culture: 87.5 prints as "87.5%". A null count prints 0 and a null percentage
        /// prints "0%". Durations go through ToFullHoursMinutesSecondsString, and fields follow the
        /// header order.
        /// </summary>
        public string GetCsvLine(XAgentsInQueueStatistics row, TimeZoneInfo clientTimeZoneInfo)
        {
            return string.Join(",", new[]
            {
                row.DnDisplayName ?? "",
                row.LoggedInTime.ToFullHoursMinutesSecondsString(),
                row.AnsweredCount.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.AnsweredPercent.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture) + "%",
                row.AnsweredPerHourCount.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.RingTime.ToFullHoursMinutesSecondsString(),
                row.AvgRingTime.ToFullHoursMinutesSecondsString(),
                row.TalkTime.ToFullHoursMinutesSecondsString(),
                row.AvgTalkTime.ToFullHoursMinutesSecondsString()
            }.Select(item => item.EscapeForCSV()));
        }

        /// <summary>
        /// Invalid JSON or a missing required QueueDnStr makes the deserializer throw, and a JSON
        /// null yields InvalidParamsException. A null DateRangeType is resolved as Custom before
        /// the window replaces StartDt and EndDt.
        /// </summary>
        private ReportAgentsInQueueStatisticsDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var paramsObject = JsonSerializer.Deserialize<ReportAgentsInQueueStatisticsDataReaderServiceParams>(serializedParams);

            if (paramsObject != null)
            {
                var interval = ReportDataReaderServiceBase.GetPeriodFromTo(paramsObject.DateRangeType ?? XReportDateRangeType.Custom, paramsObject.StartDt, paramsObject.EndDt, timeZoneInfo, referenceDate);

                paramsObject.StartDt = interval.from;
                paramsObject.EndDt = interval.to;

                return paramsObject;
            }

            throw new InvalidParamsException();
        }
    }

    [DataContract(Name = "ReportAgentsInQueueStatisticsDataReaderServiceParams")]
    public class ReportAgentsInQueueStatisticsDataReaderServiceParams
    {
        [DataMember]
        public DateTimeOffset StartDt { get; set; }

        [DataMember]
        public DateTimeOffset EndDt { get; set; }

        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }

        [DataMember]
        public required string QueueDnStr { get; set; }

        /// <summary>
        /// Unlike QueueDnStr, this is not required. Its empty default is what makes an omitted
        /// interval return no rows.
        /// </summary>
        [DataMember]
        public string WaitInterval { get; set; } = "";

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
