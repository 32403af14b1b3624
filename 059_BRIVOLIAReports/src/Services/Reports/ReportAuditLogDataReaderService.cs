/*
 * Builds the audit-log CSV export of configuration changes. GetCsvStream deserializes the saved
 * settings, resolves their date range and passes them with this service to the shared GetReport
 * extension. ApplyVisibilityFilter supplies the rows as raw SQL over public.audit_log, and
 * GetCsvLine formats one row under CsvHeaderColumnNames. Every filter in the SQL pairs a boolean
 * skip flag with its value, so one statement serves any mix of set and unset filters.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using CountryExitCodeConverter = ExtensionUtils.CountryExitCodeConverter;
using GroupHelper = ExtensionUtils.GroupHelper;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json;
using CfgItemType = ExtensionUtils.CfgItemType;
using System.ComponentModel.DataAnnotations;

namespace _BRIVOLIA.Reports.Services.Reports
{
    public class ReportAuditLogDataReaderService : IReportDataReaderService, IReport<XAuditLog, ReportAuditLogDataReaderServiceParams>
    {
        private ReportOptions _options;
        private AppDbContext _dbContext;
        private ITenant _tenant;

        public ReportAuditLogDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
        {
            _options = Options;
            _dbContext = DbContext;
            _tenant = Tenant;
        }

        public string CsvFileName => "audit_log.csv";
        public string CsvHeaderColumnNames => "Date/Time,Performed By,IP Address,Section,Item Changed,Type of Change,Prev Data,Next Data";

        public IQueryable<XAuditLog> ApplyVisibilityFilter(ReportAuditLogDataReaderServiceParams p)
        {
            // Only the platform-owner tenant level sees every entry. Everyone else is limited to
            // rows whose user_name starts with their own extension number, and sees no rows when
            // GetSelf returns null.
            var isPlatformAdmin = _tenant.TenantLevel == GroupHelper.SysOwnersIndex;
            var selfExtNumber = _tenant.GetSelf()?.Number ?? "";

            // This is a reference comparison, because the params class defines no equality, so
            // only the shared Default instance turns every filter below off.
            bool isDefaultParams = Default == p;

            // FromSqlInterpolated sends each {n} as a database parameter, not as SQL text. Each
            // clause reads (skip OR condition), and when the skip flag is true the paired value
            // goes in as DBNull. The date window is half-open: it includes PeriodFrom and excludes
            // PeriodTo. A Search of "ip" becomes "%ip%", which matches case-insensitively against
            // the object name, the user name or the address text from host(). An empty Search
            // skips the clause.
            var query = FormattableStringFactory.Create(
                @"
                SELECT
	                l.id AS id,
	                l.time_stamp AS timestamp,
                    l.source AS source,
                    host(l.ip) AS ip,
                    l.action AS action,
                    l.object_type AS object_type,
                    l.user_name AS user_name,
                    l.object_name AS object_name,
                    l.prev_data AS prev_data,
                    l.new_data AS new_data
                FROM public.audit_log AS l
                WHERE ({0} OR starts_with(l.user_name, {1}))
                AND ({2} OR l.time_stamp >= {3} AND l.time_stamp < {4})
                AND ({5} OR l.action = {6})
                AND ({7} OR l.object_type = {8})
                AND ({9}
                    OR 
                    (
                        l.object_name       ILIKE {10}
                        OR l.user_name      ILIKE {11}
                        OR host(l.ip)       ILIKE {12}
                    )
                )
                ORDER BY l.id DESC", isPlatformAdmin, selfExtNumber == "" ? DBNull.Value : selfExtNumber, isDefaultParams, isDefaultParams ? DBNull.Value : p.PeriodFrom, isDefaultParams ? DBNull.Value : p.PeriodTo,
                isDefaultParams || p.Action is null, !isDefaultParams && p.Action is not null ? p.Action : DBNull.Value,
                isDefaultParams || p.ObjectType is null, !isDefaultParams && p.ObjectType is not null ? p.ObjectType : DBNull.Value,
                isDefaultParams || p.Search == "", "%" + (isDefaultParams ? "" : p.Search) + "%", "%" + (isDefaultParams ? "" : p.Search) + "%", "%" + (isDefaultParams ? "" : p.Search) + "%");

            return _dbContext.AuditLog.FromSqlInterpolated(query);
        }

        /// <summary>
        /// No ordering callback is passed here, unlike the other two reports, so rows keep the SQL
        /// order with the newest id first.
        /// </summary>
        public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
        {
            return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate), clientTimeZoneInfo, _options, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Timestamp, ObjectType and Action must be set, because reading Value on a null one throws
        /// InvalidOperationException. Codes below 1000 are named from CfgItemType and the rest from
        /// AuditGenericType, so 5 and 1005 come from different enums. A code with no enum member
        /// prints as its number. Every field goes through EscapeForCSV before the comma join.
        /// </summary>
        public string GetCsvLine(XAuditLog row, TimeZoneInfo clientTimeZoneInfo)
        {
            return string.Join(",", new string?[] { 
                row.Timestamp!.Value.UtcDateTime.ToClientTime(clientTimeZoneInfo).ToString(_options.ReportDateTimeFormat),
                row.UserName,
                row.Ip,
                (row.ObjectType!.Value < 1000 ? ((CfgItemType)row.ObjectType!.Value).ToString() : ((AuditGenericType)row.ObjectType!.Value).ToString()),
                row.ObjectName ?? "",
                ((AuditActionType)row.Action!.Value).ToString(),
                row.PrevData ?? "",
                row.NewData ?? ""
            }.Select(item => CountryExitCodeConverter.EscapeForCSV(item)));
        }

        /// <summary>
        /// A missing DateRangeType counts as Custom. GetPeriodFromTo turns the range type, the
        /// given dates, the client zone and referenceDate into final bounds, which overwrite the
        /// deserialized ones. JSON that reads as null raises InvalidParamsException, while
        /// malformed JSON throws from the deserializer.
        /// </summary>
        private ReportAuditLogDataReaderServiceParams ExtractReportParams(string serializedParams, TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
        {
            var parameters = JsonSerializer.Deserialize<ReportAuditLogDataReaderServiceParams>(serializedParams);

            if (parameters is not null)
            {
                var (timeFrom, TimeTo) = ReportDataReaderServiceBase.GetPeriodFromTo(parameters.DateRangeType ?? XReportDateRangeType.Custom, parameters.PeriodFrom, parameters.PeriodTo, timeZoneInfo, referenceDate);

                parameters.PeriodFrom = timeFrom;
                parameters.PeriodTo = TimeTo;

                return parameters;
            }

            throw new InvalidParamsException();
        }

        /// <summary>
        /// This is the shared all-defaults instance that ApplyVisibilityFilter recognises by
        /// reference to mean no filters.
        /// </summary>
        public static readonly ReportAuditLogDataReaderServiceParams Default = new();
    }

    [DataContract(Name = "ReportAuditLogDataReaderServiceParams")]
    public class ReportAuditLogDataReaderServiceParams
    {  
        [DataMember]
        public DateTimeOffset PeriodFrom { get; set; }

        [DataMember]
        public DateTimeOffset PeriodTo { get; set; }
        [DataMember]
        public XReportDateRangeType? DateRangeType { get; set; }

        [DataMember]
        public int? Action { get; set; }

        [DataMember]
        public int? ObjectType { get; set; }

        /// <summary>
        /// Search defaults to empty, so an absent search term leaves the text filter off.
        /// </summary>
        [DataMember]
        public string Search { get; set; } = "";

        [DataMember]
        public string ClientTimeZone { get; set; } = "";
    }
}
