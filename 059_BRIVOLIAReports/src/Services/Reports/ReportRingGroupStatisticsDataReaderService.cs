/*
 * Builds the ring group statistics report: answered, received and unanswered calls and a sentiment
 * score per ring group, written as CSV lines. GetCsvStream deserializes the parameters, resolves
 * the period for the client time zone and reference date, then passes everything to GetReport.
 * ApplyVisibilityFilter calls the database function with the requested ring groups and the
 * tenant's members and observers. For a group tenant it then keeps only that tenant's ring group
 * numbers. GetCsvLine formats each row in the header's column order.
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
    public class ReportRingGroupStatisticsDataReaderService : IReportDataReaderService, IReport<XRingGroupStatistics, ReportRingGroupStatisticsDataReaderServiceParams>
    {
		private ReportOptions options;
        private AppDbContext dbContext;
        private ITenant tenant;

		public ReportRingGroupStatisticsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            options = Options;
            dbContext = DbContext;
            tenant = Tenant;
        }

        public string CsvFileName => "ring_groups_statistics.csv";

        /// <summary>
        /// Answered precedes received here, and GetCsvLine keeps the same order.
        /// </summary>
        public string CsvHeaderColumnNames => "Ring Group,Total Answered,Total Received,Total Unanswered,Sentiment";

        public IQueryable<XRingGroupStatistics> ApplyVisibilityFilter(ReportRingGroupStatisticsDataReaderServiceParams p)
        {
            // The flag arguments differ from the queue reports; a null result falls through to the
            // empty result.
            var dns = tenant.GetParticipantDNsForReports(true, false, true);

            if (dns is not null)
            {
                // Unlike the queue reports, no wait interval is passed, and sorting by ring group
                // display name happens inside the SQL itself.
                FormattableString query = $@"
                SELECT *
                FROM cl_get_ring_group_statistics_extended(
                    period_from := {p.PeriodFrom}, 
                    period_to := {p.PeriodTo}, 
                    ringroup_dns := {p.RingGroupDns},
                    members := {dns.Value.MDSScope},
                    observers := {dns.Value.ExcludeScope}
                ) AS t
                ORDER BY t.ring_group_display_name";


                if (tenant is CommonTenant)
                {
                    return dbContext.RingGroupStatistics.FromSqlInterpolated(query);
                }

                if (tenant is GroupTenant)
                {
                    // A group tenant sees only ring groups whose numbers appear in its
                    // configuration, matched against RingGroupDn in the database.
                    var ringGroups = tenant.GetAll<SOLLAVEX.Configuration.RingGroup>().Select(g => g.Number).ToArray();

                    return dbContext.RingGroupStatistics.FromSqlInterpolated(query)
                        .Where(t => ringGroups.Contains(t.RingGroupDn));
                }
            }

            // Tenants that are neither common nor group tenants receive no rows.
            return Enumerable.Empty<XRingGroupStatistics>().AsQueryable();
        }

        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            ReportRingGroupStatisticsDataReaderServiceParams reportParams = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);

            return this.GetReport(reportParams, clientTimeZoneInfo, options, cancellationToken);
        }

        /// <summary>
        /// Missing counts become zero and unanswered is received minus answered, so 7 received and
        /// 5 answered gives 2. A missing sentiment score leaves the last column empty.
        /// </summary>
        public string GetCsvLine(XRingGroupStatistics row, TimeZoneInfo clientTimeZoneInfo)
        {
            const string separator = ",";

            string[] items = {
                row.RingGroupDisplayName ?? "",
                (row.RingGroupAnsweredCount ?? 0).ToString(CultureInfo.InvariantCulture),
                (row.RingGroupReceivedCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ((row.RingGroupReceivedCount ?? 0) - (row.RingGroupAnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
                row.RingGroupSentimentScore?.ToString(CultureInfo.InvariantCulture) ?? "",
            };

            return string.Join(separator, items.Select(item => item.EscapeForCSV()));
        }

        private ReportRingGroupStatisticsDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            // Get user params
            ReportRingGroupStatisticsDataReaderServiceParams? reportParams = null;
            // Only RingGroupDns is required; ClientTimeZone defaults to an empty string when
            // absent.
            reportParams = JsonSerializer.Deserialize<ReportRingGroupStatisticsDataReaderServiceParams>(serializedParams);

            // A JSON null body ends in InvalidParamsException; a missing DateRangeType resolves
            // the period as Custom.
            if (reportParams != null)
            {
                // Overwrite dates depending on date range type
                var (periodFrom, periodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(reportParams.DateRangeType ?? XReportDateRangeType.Custom, reportParams.PeriodFrom, reportParams.PeriodTo, timeZoneInfo, referenceDate);
                // The period resolved against the client time zone overwrites the requested
                // bounds.
                reportParams.PeriodFrom = periodFrom;
                reportParams.PeriodTo = periodTo;

                return reportParams;
            }
            throw new InvalidParamsException();
        }
    }

    [DataContract(Name = "ReportRingGroupStatisticsDataReaderServiceParams")]
    public class ReportRingGroupStatisticsDataReaderServiceParams
    {
        [DataMember]
        public DateTimeOffset PeriodFrom { get; set; }
        [DataMember]
        public DateTimeOffset PeriodTo { get; set; }
        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }
        [DataMember]
        public required string RingGroupDns { get; set; }
        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
