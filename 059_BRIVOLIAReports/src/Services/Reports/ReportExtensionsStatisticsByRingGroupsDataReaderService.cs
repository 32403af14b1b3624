/*
 * Builds the CSV of calls answered per extension in the requested ring groups, from
 * cl_get_extensions_statistics_by_ring_groups with the tenant's members and observers. A group
 * tenant sees only its own ring groups.
 */
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.Json;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.Reports;

/// <summary>
/// Reads the SQL function's rows for the tenant. The report writer calls GetCsvLine once per row,
/// under the header below.
/// </summary>
public class ReportExtensionsStatisticsByRingGroupsDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
    : IReportDataReaderService, IReport<XExtensionsStatisticsByRingGroups, ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams>
{
    public string CsvFileName => "extensions_statistics_by_ring_groups.csv";

    /// <summary>
    /// Four columns, in the order of the items GetCsvLine builds.
    /// </summary>
    public string CsvHeaderColumnNames => "Ring Group,Extension,Answered,Sentiment";

    public IQueryable<XExtensionsStatisticsByRingGroups> ApplyVisibilityFilter(ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams p)
    {
        // A null result leaves every tenant with no rows.
        var dns = Tenant.GetParticipantDNsForReports(true, false, true);
        if (dns is not null)
        {
            // Each interpolated value goes to the database as a parameter through
            // FromSqlInterpolated. The arguments are named, so their order is free. The SQL sorts
            // by ring group name, then extension number, and since no ordering is given to
            // GetReport, that sort decides which rows pass the row limit.
            FormattableString query = $@"
                SELECT *
                FROM cl_get_extensions_statistics_by_ring_groups(
                    period_from := {p.PeriodFrom},
                    period_to := {p.PeriodTo},
                    ringroup_dns := {p.RingGroupDns},
                    members := {dns.Value.MDSScope},
                    observers := {dns.Value.ExcludeScope}
                ) AS t
                ORDER BY t.ring_group_display_name, t.extension_dn";
            if (Tenant is CommonTenant)
                return DbContext.ExtensionsStatisticsByRingGroups.FromSqlInterpolated(query);
            if (Tenant is GroupTenant)
            {
                // Numbers of the ring groups the group tenant holds. Rows of any other ring group
                // are dropped by the Where composed over the SQL call, and a tenant with no ring
                // groups gets no rows.
                var ringGroups = Tenant.GetAll<SOLLAVEX.Configuration.RingGroup>().Select(g => g.Number).ToArray();
                return DbContext.ExtensionsStatisticsByRingGroups.FromSqlInterpolated(query).Where(t => ringGroups.Contains(t.RingGroupDn));
            }
        }
        // Reached for a null participant list and for a tenant that is neither common nor group.
        return Enumerable.Empty<XExtensionsStatisticsByRingGroups>().AsQueryable();
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // A JSON null yields InvalidParamsException. The period is turned into UTC bounds before
        // the function call.
        var p = JsonSerializer.Deserialize<ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams>(serializedParams) ?? throw new InvalidParamsException();
        (p.PeriodFrom, p.PeriodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(p.DateRangeType ?? XReportDateRangeType.Custom, p.PeriodFrom, p.PeriodTo, clientTimeZoneInfo, referenceDate);
        return this.GetReport(p, clientTimeZoneInfo, Options, cancellationToken);
    }

    public string GetCsvLine(XExtensionsStatisticsByRingGroups row, TimeZoneInfo clientTimeZoneInfo)
    {
        // The names fall back to the numbers only when null, so an empty name prints an empty
        // cell. A null answered count prints "0" and a null sentiment score an empty cell. Numbers
        // use the invariant culture.
        string[] items =
        {
            row.RingGroupDisplayName ?? row.RingGroupDn ?? "",
            row.ExtensionDisplayName ?? row.ExtensionDn ?? "",
            (row.ExtensionAnsweredCount ?? 0).ToString(CultureInfo.InvariantCulture),
            row.SentimentScore?.ToString(CultureInfo.InvariantCulture) ?? "",
        };
        return string.Join(",", items.Select(item => item.EscapeForCSV()));
    }
}

[DataContract(Name = "ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams")]
public class ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams
{
    [DataMember] public DateTimeOffset PeriodFrom { get; set; }
    [DataMember] public DateTimeOffset PeriodTo { get; set; }
    [DataMember] public XReportDateRangeType? DateRangeType { get; set; }
    /// <summary>
    /// Required, so a JSON text without it does not deserialize. It is sent to the function as
    /// given.
    /// </summary>
    [DataMember] public required string RingGroupDns { get; set; }
    [DataMember] public string ClientTimeZone { get; set; } = "";
}
