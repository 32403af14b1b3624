/*
 * Builds the CSV export of queue calls whose wait went over a set interval. The saved settings are
 * deserialized and their date range is resolved. ApplyVisibilityFilter then calls the
 * call_cent_sla_breach_proc database function with the queue string, the period, the parsed wait
 * interval and the member and observer lists the tenant may report on. Common tenants get the
 * function's rows as they are, group tenants get only rows for their own queues, and any other
 * case gets an empty result. GetCsvStream adds a fixed ordering, and GetCsvLine writes one breach
 * per line.
 */
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json;

namespace _BRIVOLIA.Reports.Services.Reports
{
    public class ReportBreachesSlaDataReaderService : IReportDataReaderService, IReport<XBreachesSla, ReportBreachesSlaDataReaderServiceParams>
    {
        private ReportOptions _options;
        private AppDbContext _dbContext;
        private ITenant _tenant;

        public ReportBreachesSlaDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "breaches_sla.csv";
        public string CsvHeaderColumnNames => "Call Time,Queue,Caller ID,Waiting Time";

        public IQueryable<XBreachesSla> ApplyVisibilityFilter(ReportBreachesSlaDataReaderServiceParams parameters)
        {
            // An interval that TimeSpan can't parse, such as "abc", gives an empty report instead
            // of an error; "00:02:00" means two minutes.
            if (!TimeSpan.TryParse(parameters.WaitInterval, out var p_wait_interval))
            {
                return Enumerable.Empty<XBreachesSla>().AsQueryable();
            }

            // A null result means there are no participant lists to pass to the function, which
            // also ends in an empty result.
            var participants = _tenant.GetParticipantDNsForReports(true, true, false);

            if (participants is not null)
            {
                // Values go in as database parameters. The queue column holds text such as "800 -
                // Sales", and the part before the first " - " ("800") becomes queue_dn_number,
                // which the group-tenant filter matches on.
                var query = FormattableStringFactory.Create(
                    @"
                SELECT
                    t.*,
                    LEFT(t.queue, POSITION(' - ' IN t.queue) - 1) AS queue_dn_number
                FROM call_cent_sla_breach_proc(
                    queue_dn_str := {0},
                    start_dt := {1},
                    end_dt := {2},
                    wait_interval := {3},
                    members := {4},
                    observers := {5}
                ) AS t
                ORDER BY t.call_time DESC", parameters.QueueDnStr, parameters.StartDt, parameters.EndDt, p_wait_interval, participants.Value.Item1, participants.Value.Item2);

                if (_tenant is CommonTenant)
                {
                    return _dbContext.BreachesSla.FromSqlInterpolated(query).AsQueryable();
                }
                else if (_tenant is GroupTenant)
                {
                    // Contains over this in-memory array of the tenant's queue numbers is
                    // translated into SQL, so EF Core applies the filter in the database on top of
                    // the function's rows.
                    var queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                    return _dbContext.BreachesSla.FromSqlInterpolated(query)
                        .Where(t => queues.Contains(t.QueueDnNumber))
                        .AsQueryable();
                }
            }

            return Enumerable.Empty<XBreachesSla>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            // Rows run newest call first. Ties on call time are broken by queue name and then
            // caller ID, so rows with equal times keep a stable order between exports.
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, query =>
            {
                return query.OrderByDescending(t => t.CallTime).ThenBy(t => t.Queue).ThenBy(t => t.CallerId);
            }, cancellationToken);
        }

        public string GetCsvLine(XBreachesSla row, TimeZoneInfo clientTimeZoneInfo)
        {
            // A missing call time leaves an empty cell instead of throwing, and null queue or
            // caller ID values become empty strings before CSV escaping.
            return string.Join(",", new string[]
                    {
                        row.CallTime.HasValue ? row.CallTime.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat) : "",
                        row.Queue ?? "",
                        row.CallerId ?? "",
                        row.WaitingTime.ToFullHoursMinutesSecondsString()
                    }.Select(item => global::ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item))
                );
        }

        private ReportBreachesSlaDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var parameters = JsonSerializer.Deserialize<ReportBreachesSlaDataReaderServiceParams>(serializedParams);

            if (parameters is not null)
            {
                // A missing DateRangeType counts as Custom, and the resolved bounds replace
                // StartDt and EndDt. JSON that reads as null raises InvalidParamsException.
                var (timeFrom, TimeTo) = ReportDataReaderServiceBase.GetPeriodFromTo(parameters.DateRangeType ?? XReportDateRangeType.Custom, parameters.StartDt, parameters.EndDt, timeZoneInfo, referenceDate);

                parameters.StartDt = timeFrom;
                parameters.EndDt = TimeTo;

                return parameters;
            }

            throw new InvalidParamsException();
        }
    }

    [DataContract(Name = "ReportBreachesSlaDataReaderServiceParams")]
    public class ReportBreachesSlaDataReaderServiceParams
    {
        [DataMember]
        public DateTimeOffset StartDt { get; set; }
        [DataMember]
        public DateTimeOffset EndDt { get; set; }
        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }

        /// <summary>
        /// Because the property is required, deserialization fails when the JSON lacks it, and the
        /// same holds for WaitInterval.
        /// </summary>
        [DataMember]
        public required string QueueDnStr { get; set; }

        [DataMember]
        public required string WaitInterval { get; set; }

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
