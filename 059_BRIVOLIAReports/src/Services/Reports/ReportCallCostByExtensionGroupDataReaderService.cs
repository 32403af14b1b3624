/*
 * Builds the CSV export of outgoing call costs by department. GetCsvStream deserializes the saved
 * settings and resolves the date range. ApplyVisibilityFilter feeds them to the
 * cl_get_outgoing_calls_by_group database function, and GetCsvLine writes one call per line.
 * Common tenants see every returned call, and group tenants see only calls made from or to an
 * extension in one of their groups. Any other tenant kind gets an empty result.
 */
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json;

namespace _BRIVOLIA.Reports.Services.Reports
{
    public class ReportCallCostByExtensionGroupDataReaderService : IReportDataReaderService, IReport<XCallCostByExtensionGroup, ReportCallCostByExtensionGroupDataReaderServiceParams>
    {
        private ReportOptions _options;
        private AppDbContext _dbContext;
        private ITenant _tenant;

        public ReportCallCostByExtensionGroupDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "call_cost_by_extension_department.csv";
        public string CsvHeaderColumnNames => "Department,Caller ID,Destination,Call Time,Status,Ringing,Talking,Cost";

        public IQueryable<XCallCostByExtensionGroup> ApplyVisibilityFilter(ReportCallCostByExtensionGroupDataReaderServiceParams p)
        {
            // Values go in as database parameters. dst_dn_class codes 1 to 4 are labelled Local,
            // National, Mobile and International, and any other value, null included, becomes 'Not
            // Configured'.
            var query = FormattableStringFactory.Create(
                @"
                SELECT
                    t.*, 
                    CASE t.dst_dn_class
                    	WHEN 1 THEN 'Local'
                    	WHEN 2 THEN 'National'
                    	WHEN 3 THEN 'Mobile'
                    	WHEN 4 THEN 'International'
                    	ELSE 'Not Configured'
                    END AS call_type
                FROM cl_get_outgoing_calls_by_group(
                    period_from := {0},
                    period_to := {1},
                    group_filter := {2},
                    call_class := {3}
                ) AS t
                ORDER BY t.start_time DESC", p.PeriodFrom, p.PeriodTo, p.GroupFilter, p.CallClass);

            if (_tenant is CommonTenant)
            {
                return _dbContext.CallCostByExtensionGroup.FromSqlInterpolated(query);
            }
            else if (_tenant is GroupTenant)
            {
                // Flattens every member of every group the tenant can see into one array of
                // extension numbers. Duplicates do no harm to the Contains checks below.
                var extNumbersFilter = _tenant.GetAll<Group>().SelectMany(g => g.GroupMembers)
                    .Select(m => m.DN.Number).ToArray();

                // A call stays if either its source or its destination is one of those extensions,
                // so a call between two group members still appears only once.
                return _dbContext.CallCostByExtensionGroup.FromSqlInterpolated(query)
                    .Where(t => extNumbersFilter.Contains(t.SrcDn) || extNumbersFilter.Contains(t.DstDn));
            }

            return Enumerable.Empty<XCallCostByExtensionGroup>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            // Rows are sorted by start time, newest first, on top of the query that
            // ApplyVisibilityFilter returns.
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, query =>
            {
                return query.OrderByDescending(t => t.StartTime);
            }, cancellationToken);
        }

        public string GetCsvLine(XCallCostByExtensionGroup row, TimeZoneInfo clientTimeZoneInfo)
        {
            var d = ",";
            // The group named "__DEFAULT__" is shown as "DEFAULT", and a null name is shown as
            // empty. The Caller ID column takes the source display name, and the Destination
            // column takes the raw destination number. A null IsAnswered counts as Not answered,
            // and a null cost prints as 0.00. Cost uses invariant culture with two decimals, so
            // 1.5 prints as 1.50 and never as 1,50, whatever the server culture.
            var r = new string?[]
                    {
                        row.GroupName is not "__DEFAULT__" ? row.GroupName ?? "" : "DEFAULT",
                        row.SrcDisplayName ?? "",
                        row.DstDn ?? "",
                        row.StartTime.HasValue ? row.StartTime.Value.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat) : "",
                        row.IsAnswered.GetValueOrDefault() ? "Answered" : "Not answered",
                        row.RingingDur.ToFullHoursMinutesSecondsString(),
                        row.TalkingDur.ToFullHoursMinutesSecondsString(),
                        row.BillingCost.GetValueOrDefault().ToString("0.00",CultureInfo.InvariantCulture)
                    };
            return string.Join(d, r.Select(item => global::ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item)));
        }

        /// <summary>
        /// A missing DateRangeType counts as Custom, and the resolved bounds replace PeriodFrom and
        /// PeriodTo. JSON that reads as null raises InvalidParamsException.
        /// </summary>
        private ReportCallCostByExtensionGroupDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var parameters = JsonSerializer.Deserialize<ReportCallCostByExtensionGroupDataReaderServiceParams>(serializedParams);

            if (parameters is not null)
            {
                var (timeFrom, TimeTo) = ReportDataReaderServiceBase.GetPeriodFromTo(parameters.DateRangeType ?? XReportDateRangeType.Custom, parameters.PeriodFrom, parameters.PeriodTo, timeZoneInfo, referenceDate);

                parameters.PeriodFrom = timeFrom;
                parameters.PeriodTo = TimeTo;

                return parameters;
            }

            throw new InvalidParamsException();
        }
    }

    [DataContract(Name = "ReportCallCostByExtensionGroupDataReaderServiceParams")]
    public class ReportCallCostByExtensionGroupDataReaderServiceParams
    {
        [DataMember]
        public DateTimeOffset PeriodFrom { get; set; }
        [DataMember]
        public DateTimeOffset PeriodTo { get; set; }
        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }

        /// <summary>
        /// Because the property is required, deserialization fails when the JSON lacks it.
        /// </summary>
        [DataMember]
        public required string GroupFilter { get; set; }

        /// <summary>
        /// This is passed to the database function as call_class, and it is 0 when absent from the
        /// JSON.
        /// </summary>
        [DataMember]
        public int CallClass { get; set; }

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
