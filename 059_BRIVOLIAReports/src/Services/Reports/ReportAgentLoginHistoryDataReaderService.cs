/*
 * Builds the agent login history CSV export. GetCsvStream parses the JSON parameters and resolves
 * StartDt and EndDt. It then passes them to GetReport together with a reorder callback.
 * ApplyVisibilityFilter supplies the query over fn_rpt__agent_login_history, and GetCsvLine writes
 * one CSV line per result row. Unlike the other two reports here, no participant DNs are requested
 * from the tenant. Common tenants get every row, and group tenants get only rows whose queue
 * number they own.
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
    public class ReportAgentLoginHistoryDataReaderService : IReportDataReaderService, IReport<XAgentLoginHistory, ReportAgentLoginHistoryDataReaderServiceParams>
    {
        private ReportOptions _options;

        private AppDbContext _dbContext;
        private readonly ITenant _tenant;

        public ReportAgentLoginHistoryDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "agent_login_history.csv";

        public string CsvHeaderColumnNames => "Day,Agent,Logged In,Logged Out,Total Logged In per day,Total Talking";
        public IQueryable<XAgentLoginHistory> ApplyVisibilityFilter(ReportAgentLoginHistoryDataReaderServiceParams p)
        {
            // The client time zone name goes in as the function's first argument, ahead of the
            // window and the queue and agent DN strings. Each of these values is sent as a
            // database parameter.
            FormattableString sqlCommand = $@"
            SELECT *
            FROM public.fn_rpt__agent_login_history(
                {p.ClientTimeZone},
                {p.StartDt},
                {p.EndDt},
                {p.QueueDnStr},
                {p.AgentDnStr}
            )";

            if (_tenant is CommonTenant)
            {
                // The default order is newest day first, then latest login first within the day.
                return _dbContext
                    .AgentLoginHistory
                    .FromSqlInterpolated(sqlCommand)
                    .OrderByDescending(t => t.Day)
                    .ThenByDescending(t => t.loggedInDt)
                    .AsQueryable();
            }
            else if (_tenant is GroupTenant)
            {
                // For group tenants, rows are kept only when QueueNo is one of the tenant's queue
                // numbers, and the ordering is applied after this filter.
                string[] queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

                return _dbContext
                .AgentLoginHistory
                .FromSqlInterpolated(sqlCommand)
                .Where(t => queues.Contains(t.QueueNo))
                .OrderByDescending(t => t.Day)
                .ThenByDescending(t => t.loggedInDt)
                .AsQueryable();
            }

            // A tenant that is neither common nor group sees no rows.
            return Enumerable.Empty<XAgentLoginHistory>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            // The callback sorts first by the agent text from its first space onward, then by day
            // and login time descending. This keeps one agent's rows together. For example, "101
            // John Smith" sorts by " John Smith" rather than by the leading "101".
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, query =>
            {
                return query.OrderBy(t => t.Agent == null ? t.Agent : t.Agent.Substring(t.Agent.IndexOf(" "))).ThenByDescending(t => t.Day).ThenByDescending(t => t.loggedInDt);
            }, cancellationToken);
        }

        /// <summary>
        /// Day uses the date-only format, while the login and logout columns use the date-time
        /// format, all shifted to the client zone. The agent field drops everything up to the first
        /// space. For "101 John Smith", IndexOf gives 3, so Substring(4, 14 - 3 - 1) returns "John
        /// Smith". With no space, IndexOf is -1 and the whole text is kept.
        /// </summary>
        public string GetCsvLine(XAgentLoginHistory row, TimeZoneInfo clientTimeZoneInfo)
        {
            var separator = ",";

            return string.Join(separator, new[]
            {
                row.Day.HasValue ? row.Day.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateFormat) : "",
                row.Agent == null ? "" : row.Agent.Substring(row.Agent.IndexOf(' ') + 1, row.Agent.Length - row.Agent.IndexOf(' ') - 1),
                row.loggedInDt.HasValue ? row.loggedInDt.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat) : "",
                row.LoggedOutDt.HasValue ? row.LoggedOutDt.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat) : "",
                row.LoggedInInterval.ToFullHoursMinutesSecondsString(),
                row.TalkingInterval.ToFullHoursMinutesSecondsString()
            }.Select(item => item.EscapeForCSV()));
        }

        /// <summary>
        /// A JSON null throws InvalidParamsException, and a missing required DN string makes the
        /// deserializer throw. A null DateRangeType means Custom, and the resolved window
        /// overwrites StartDt and EndDt.
        /// </summary>
        private ReportAgentLoginHistoryDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var paramsObject = JsonSerializer.Deserialize<ReportAgentLoginHistoryDataReaderServiceParams>(serializedParams);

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

    [DataContract(Name = "ReportAgentLoginHistoryDataReaderServiceParams")]
    public class ReportAgentLoginHistoryDataReaderServiceParams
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
        public required string AgentDnStr { get; set; }

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
