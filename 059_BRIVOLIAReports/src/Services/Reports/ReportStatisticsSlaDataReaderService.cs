/*
 * Produces the queue SLA report. GetCsvStream deserializes the JSON parameters, resolves their
 * period in ExtractReportParams, and hands them with the options to GetReport, which returns the
 * stream. ApplyVisibilityFilter builds a deferred query over a database function, limited to what
 * the current tenant may see. GetCsvLine formats one result row, and its four fields must stay in
 * the same order as CsvHeaderColumnNames.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text.Json;

using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;

using ExtensionUtils;
using ExtensionUtils.Tenants;

using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.Reports {
    [DataContract(Name = "ReportStatisticsSlaDataReaderServiceParams")]
    public class ReportStatisticsSlaDataReaderServiceParams {

        [DataMember] public DateTimeOffset StartDt { get; set; }

        [DataMember] public DateTimeOffset EndDt { get; set; }

        [DataMember] public XReportDateRangeType? DateRangeType { get; set; }

        /// <summary>
        /// Passed unchanged as the queue_dn_str argument of the database function.
        /// </summary>
        [DataMember] public required string QueueDnStr { get; set; }

        /// <summary>
        /// Parsed as a TimeSpan, for example "00:00:20" for twenty seconds. Because the property is
        /// required, JSON without it fails deserialization.
        /// </summary>
        [DataMember] public required string WaitInterval { get; set; }

    }


    public class ReportStatisticsSlaDataReaderService: IReportDataReaderService, IReport<XStatisticSla, ReportStatisticsSlaDataReaderServiceParams>
    {
        private readonly ReportOptions _options;
        private readonly AppDbContext _dbContext;
		private readonly global::ExtensionUtils.Tenants.ITenant _tenant;

		#region Constructors

		public ReportStatisticsSlaDataReaderService(ReportOptions Options, AppDbContext DbContext, global::ExtensionUtils.Tenants.ITenant Tenant)
        {
            _options   = Options;
            _dbContext = DbContext;
            _tenant    = Tenant;
		}

        #endregion

        #region IReportDataReader Members


        public string CsvFileName => "statistics_sla.csv";


        public string CsvHeaderColumnNames => "Queue,Total Calls Received,Calls that breached SLA Time,% Calls that breached SLA Time";


		public	IQueryable<XStatisticSla> ApplyVisibilityFilter(ReportStatisticsSlaDataReaderServiceParams parameters)
		{

			TimeSpan waitedLongerThan;

			// An interval that does not parse yields an empty result instead of an exception.
			if (false == TimeSpan.TryParse(parameters.WaitInterval, out waitedLongerThan))
			{
				return Enumerable.Empty<XStatisticSla>().AsQueryable();
			}


			// If there are no participant lists, nothing is visible and the empty result is
			// returned.
			if (_tenant.GetParticipantDNsForReports(true, true, false) is { } participantsDns)
			{
				// Each interpolated value is sent as a database parameter, not spliced into the
				// SQL text. queue_dn_number is the part of dn before the first " - ", and the
				// group-tenant filter below matches against it.
				FormattableString sql = $@"
                SELECT
                	LEFT(t.dn, POSITION(' - ' IN t.dn) - 1) AS queue_dn_number,
                	t.* 
                FROM call_cent_sla_proc(
                    queue_dn_str := {parameters.QueueDnStr},
                    start_dt := {parameters.StartDt},
                    end_dt := {parameters.EndDt},
                    wait_interval := {waitedLongerThan},
                    members := {participantsDns.MDSScope},
                    observers := {participantsDns.ExcludeScope}
                ) AS t";

				// Tenants of any other kind fall through to the empty result.
				switch (_tenant)
				{
					case global::ExtensionUtils.Tenants.CommonTenant:
						return _dbContext.StatisticSla.FromSqlInterpolated(sql);

					case global::ExtensionUtils.Tenants.GroupTenant:
						// The array is captured by the query and translated into a SQL membership
						// test, so the filtering runs in the database.
						var queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();

						return _dbContext.StatisticSla.FromSqlInterpolated(sql).Where(t => queues.Contains(t.QueueDnNumber));
				}

			};


			return Enumerable.Empty<XStatisticSla>().AsQueryable();
		}


		public Task<(MemoryStream, bool)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            var reportParams = ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate);

            return this.GetReport(reportParams, clientTimeZoneInfo, _options, cancellationToken);
        }


		/// <summary>
		/// Fields are escaped for CSV. The share is 100 divided by calls received, times breaching
		/// calls, with midpoints rounded to even. For example, 8 received and 3 breaching give
		/// 37.5, printed "38%", while 8 and 1 give 12.5, printed "12%". Zero or null received
		/// prints "0%".
		/// </summary>
		public string GetCsvLine(XStatisticSla row, TimeZoneInfo clientTimeZoneInfo) => string.Join(',', new[]
		{
			row.Dn ?? "",
			row.ReceivedCount .GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
			row.BadSlaCallsCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
			row.ReceivedCount.GetValueOrDefault() is > 0 and var totalCount ? (Math.Round(100M / totalCount * (row.BadSlaCallsCount ?? 0))).ToString(CultureInfo.InvariantCulture) + "%" : "0%"
		}.Select(item => global::ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item)));


		#endregion


		private ReportStatisticsSlaDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
		{
			// A JSON null literal ends in InvalidParamsException, while malformed JSON throws from
			// the serializer.
			if (JsonSerializer.Deserialize<ReportStatisticsSlaDataReaderServiceParams>(serializedParams) is { } reportParams)
			{
				// A missing range type is treated as Custom, and the computed period overwrites
				// both dates.
				var (periodFrom, periodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(reportParams.DateRangeType ?? XReportDateRangeType.Custom, reportParams.StartDt, reportParams.EndDt, timeZoneInfo, referenceDate);

				reportParams.StartDt = periodFrom;
				reportParams.EndDt = periodTo;

				return reportParams;
			}

			throw new InvalidParamsException();
		}
	}
}
