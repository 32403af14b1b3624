/*
 * Builds the abandoned-queue-calls CSV export. GetCsvStream deserializes the JSON parameters and
 * resolves the reporting window against the reference date and client time zone. It then hands the
 * parameters and the shared options to GetReport. ApplyVisibilityFilter supplies the row query,
 * and GetCsvLine renders one row in the column order of CsvHeaderColumnNames. An unparsable wait
 * interval, a missing DN set or an unknown tenant kind yields an empty query instead of an error.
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
    public class ReportAbandonedQueueCallsDataReaderService : IReportDataReaderService, IReport<XAbandonedQueueCalls, ReportAbandonedQueueCallsDataReaderServiceParams>
    {
        private ReportOptions _options;

        private AppDbContext _dbContext;
        private readonly ITenant _tenant;

        public ReportAbandonedQueueCallsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "abandoned_queue_calls.csv";

        public string CsvHeaderColumnNames => "Queue,Call Time,Caller ID,Agent,Waiting Time,Polling Attempts,Agent State";
        /// <summary>
        /// Returns an unexecuted query, so nothing reaches the database until the caller enumerates
        /// it.
        /// </summary>
        public IQueryable<XAbandonedQueueCalls> ApplyVisibilityFilter(ReportAbandonedQueueCallsDataReaderServiceParams p)
        {
            TimeSpan waitInterval;

            // The wait interval arrives as text: "00:00:30" parses to 30 seconds, while text such
            // as "30s" fails and the report has no rows.
            if (!TimeSpan.TryParse(p.WaitInterval, out waitInterval))
            {
                return Enumerable.Empty<XAbandonedQueueCalls>().AsQueryable();
            }

            FormattableString sqlCommand;

            (string members, string observers)? tenantDNs = _tenant.GetParticipantDNsForReports(true, true, false);

            // Without DNs from the tenant there is nothing to pass as members and observers, so
            // the method falls through to the empty result.
            if (tenantDNs.HasValue)
            {
                // FromSqlInterpolated sends each interpolated value as a database parameter and
                // never splices it into the SQL text. Rows are grouped by queue, call time and
                // caller ID. Within each group only the first row keeps call_time and the rest get
                // NULL, so repeated rows of one call show its time once. call_time_for_csv keeps
                // the time on every row. The final ORDER BY t.call_time refers to the function's
                // column, not the nulled alias.
                sqlCommand = $@"
                SELECT
                    t.queue_dn,
                    t.queue_display_name,
                    --CASE WHEN (ROW_NUMBER() OVER (PARTITION BY t.queue_dn, t.call_time ORDER BY t.extension_dn)) = 1 THEN t.call_time ELSE NULL END AS call_time,
                    CASE WHEN (ROW_NUMBER() OVER (PARTITION BY t.queue_dn, t.call_time, t.caller_id ORDER BY t.call_time DESC)) = 1 THEN t.call_time ELSE NULL END AS call_time,
                    t.call_time AS call_time_for_csv,
                    t.wait_time,
                    t.caller_id,
                    t.extension_dn,
                    t.extension_display_name,
                    t.call_history_id,
                    COALESCE(t.polling_attempts, 0) AS polling_attempts,
                    t.is_logged_in
                FROM cl_get_abandoned_queue_calls_statistics_extended(
                    period_from := { p.PeriodFrom },
                    period_to := { p.PeriodTo },
                    queue_dns := { p.QueueDns },
                    wait_interval := { waitInterval },
                    members := { tenantDNs.Value.members },
                    observers := { tenantDNs.Value.observers }
                ) AS t
                ORDER BY t.queue_dn, t.call_time DESC";

                if (_tenant is CommonTenant)
                {
                    return _dbContext
                    .AbandonedQueueCalls
                    .FromSqlInterpolated(sqlCommand);
                }
                else if (_tenant is GroupTenant)
                {
                    // Group tenants see only queues they own: this Where is composed over the raw
                    // SQL and matches queue_dn against the tenant's queue numbers.
                    string[] queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                    return _dbContext
                    .AbandonedQueueCalls
                    .FromSqlInterpolated(sqlCommand)
                    .Where(t => queues.Contains(t.QueueDn));
                }
            }

            return Enumerable.Empty<XAbandonedQueueCalls>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, cancellationToken);
        }

        /// <summary>
        /// Fields are joined in header order, and each one passes through EscapeForCSV. A missing
        /// time or name becomes an empty field, a null polling count prints 0, and a null login
        /// state prints "Logged Out".
        /// </summary>
        public string GetCsvLine(XAbandonedQueueCalls row, TimeZoneInfo clientTimeZoneInfo)
        {
            return string.Join(",", new[]
            {
                row.QueueDisplayName ?? "",                
                row.CallTimeForCsv.HasValue ? row.CallTimeForCsv.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat) : "",
                row.CallerId  ?? "",
                row.ExtensionDisplayName  ?? "",
                row.WaitTime.ToFullHoursMinutesSecondsString(),
                row.PollingAttempts.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.IsLoggedIn.GetValueOrDefault() ? "Logged In" : "Logged Out"
            }.Select(item => item.EscapeForCSV()));
        }

        /// <summary>
        /// Invalid JSON, or a payload without the required QueueDns or WaitInterval, makes the
        /// deserializer throw. A literal null yields InvalidParamsException. A null DateRangeType
        /// is treated as Custom, and the resolved window overwrites PeriodFrom and PeriodTo before
        /// the query sees them.
        /// </summary>
        private ReportAbandonedQueueCallsDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var paramsObject = JsonSerializer.Deserialize<ReportAbandonedQueueCallsDataReaderServiceParams>(serializedParams);

            if (paramsObject != null)
            {
                var interval = ReportDataReaderServiceBase.GetPeriodFromTo(paramsObject.DateRangeType ?? XReportDateRangeType.Custom, paramsObject.PeriodFrom, paramsObject.PeriodTo, timeZoneInfo, referenceDate);

                paramsObject.PeriodFrom = interval.from;
                paramsObject.PeriodTo = interval.to;

                return paramsObject;
            }

            throw new InvalidParamsException();
        }
    }

    [DataContract(Name = "ReportAbandonedQueueCallsDataReaderServiceParams")]
    public class ReportAbandonedQueueCallsDataReaderServiceParams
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

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
