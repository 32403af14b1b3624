/*
 * Builds the per-group extension call statistics report and turns its rows into CSV lines.
 * ExtractReportParams reads the JSON parameters and resolves the reporting period.
 * ApplyVisibilityFilter gathers the chosen group's member and observer extension numbers, then
 * calls a database function with them. The rows returned are then cut down to what the current
 * tenant may see. GetCsvStream ties these steps to the shared GetReport helper, and GetCsvLine
 * formats each row in the header's column order.
 */
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Extensions;

namespace _BRIVOLIA.Reports.Services.Reports;

public class ReportExtensionStatisticsByGroupDataReaderService(
    ReportOptions Options,
    Services.DB.AppDbContext DbContext,
    ITenant Tenant) : IReportDataReaderService,
    IReport<Models.XExtensionStatisticsByGroup, ReportExtensionStatisticsByGroupDataReaderServiceParams>
{
    /// <summary>
    /// Name of the CSV file produced by this report.
    /// </summary>
    public string CsvFileName => "extension_statistics_by_group.csv";

    /// <summary>
    /// Column captions, in the order GetCsvLine emits its values.
    /// </summary>
    public string CsvHeaderColumnNames => "Agent Extension,Inbound Answered,Inbound Unanswered,Outbound Answered,Outbound Unanswered,Total Answered,Total Unanswered,Total Talking Time,Sentiment";

    public IQueryable<Models.XExtensionStatisticsByGroup> ApplyVisibilityFilter(
        ReportExtensionStatisticsByGroupDataReaderServiceParams p)
    {
        // Comma-joined numbers of every member of each group whose Number equals GroupNumber. For
        // members 101 and 102 this gives "101,102".
        var members = string.Join(",", Tenant.GetAll<Group>().Where(grp => grp.Number == p.GroupNumber).SelectMany(g => g.GroupMembers).Select(m => m.DN.Number));
        // Same members, keeping only those whose RoleTag contains "observers" in any letter case.
        var observers = string.Join(",", Tenant.GetAll<Group>().Where(grp => grp.Number == p.GroupNumber).SelectMany(g => g.GroupMembers).Where(m => m.RoleTag.Contains("observers", StringComparison.OrdinalIgnoreCase)).Select(m => m.DN.Number));

        // When no group matches or the group has no members, the report is empty and the database
        // is never queried.
        if (string.IsNullOrEmpty(members)) return Enumerable.Empty<Models.XExtensionStatisticsByGroup>().AsQueryable();

        // FromSqlInterpolated sends each interpolated hole as a database parameter, so the joined
        // member lists reach the function as single text values rather than as SQL text.
        FormattableString queryText = $"""

                                       SELECT *
                                       FROM cl_get_extension_statistics(
                                           period_from := {p.PeriodFrom},
                                           period_to := {p.PeriodTo},
                                           call_area := {p.CallArea},
                                           include_queue_calls := true,
                                           wait_interval := null,
                                           members := {members},
                                           observers := {observers}
                                       ) AS t
                                       ORDER BY t.display_name_
                                       """;

        // A common tenant sees every row the function returns.
        if (Tenant is CommonTenant) return DbContext.ExtensionStatisticsByGroup.FromSqlInterpolated(queryText);

        if (Tenant is GroupTenant)
        {
            // Extension numbers of members of every group this tenant can see, not only the
            // requested one.
            var mem = Tenant.GetAll<Group>().SelectMany(g => g.GroupMembers).Select(m => m.DN.Number).ToArray();

            // The array Contains is translated into a database filter, so only rows whose Dn
            // belongs to a visible group member are kept.
            return DbContext.ExtensionStatisticsByGroup.FromSqlInterpolated(queryText).Where(t => mem.Contains(t.Dn));
        }

        // Any other tenant kind gets an empty report.
        return Enumerable.Empty<Models.XExtensionStatisticsByGroup>().AsQueryable();
    }

    public Task<(MemoryStream? Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate,
        TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // Parameters are resolved first, then the query is ordered by extension number.
        return this.GetReport(ExtractReportParams(serializedParams, clientTimeZoneInfo, referenceDate),
            clientTimeZoneInfo, Options, query => query.OrderBy(t => t.Dn), cancellationToken);
    }

    /// <summary>
    /// A null count becomes 0. The totals add inbound and outbound, so 3 inbound answered and null
    /// outbound answered gives a Total Answered of 3.
    /// </summary>
    public string GetCsvLine(Models.XExtensionStatisticsByGroup row, TimeZoneInfo clientTimeZoneInfo)
    {
        var separator = ",";

        var values = new[]
        {
            row.DisplayName ?? "",
            row.InboundAnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            row.InboundUnansweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            row.OutboundAnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            row.OutboundUnansweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            ((row.InboundAnsweredCount ?? 0) + (row.OutboundAnsweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
            ((row.InboundUnansweredCount ?? 0) + (row.OutboundUnansweredCount ?? 0)).ToString(CultureInfo.InvariantCulture),
            ((row.InboundAnsweredTalkingDur ?? TimeSpan.Zero) + (row.OutboundAnsweredTalkingDur ?? TimeSpan.Zero)).ToFullHoursMinutesSecondsString(),
            row.SentimentScore?.ToString(CultureInfo.InvariantCulture) ?? ""
        };

        // Each value is escaped on its own before joining, so a comma inside a display name cannot
        // shift the columns.
        return string.Join(separator, values.Select(item => item.EscapeForCSV()));
    }
    
    private ReportExtensionStatisticsByGroupDataReaderServiceParams ExtractReportParams(string serializedParams,
        TimeZoneInfo timeZoneInfo, DateTimeOffset referenceDate)
    {
        // A JSON literal null yields null here and ends in InvalidParamsException. Malformed JSON
        // throws from the deserializer itself.
        var parameters = JsonSerializer.Deserialize<ReportExtensionStatisticsByGroupDataReaderServiceParams>(serializedParams);

        if(parameters != null)
        {
            // When no range type is given it is treated as Custom. The resolved pair is written
            // back over the period fields, so the query uses the resolved range and not the raw
            // input.
            var (dtFromUtc, dtToUtc) =
                ReportDataReaderServiceBase.GetPeriodFromTo(
                    parameters.DateRangeType ?? XReportDateRangeType.Custom,
                    parameters.PeriodFrom,
                    parameters.PeriodTo,
                    timeZoneInfo,
                    referenceDate);

            parameters.PeriodFrom = dtFromUtc;
            parameters.PeriodTo = dtToUtc;
            
            return parameters;
        }

        throw new Exceptions.InvalidParamsException();
    }
}

[System.Runtime.Serialization.DataContract(Name = nameof(ReportExtensionStatisticsByGroupDataReaderServiceParams))]
public class ReportExtensionStatisticsByGroupDataReaderServiceParams
{
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset PeriodFrom { get; set; }
    [System.Runtime.Serialization.DataMember]
    public DateTimeOffset PeriodTo { get; set; }
    [System.Runtime.Serialization.DataMember]
    public XReportDateRangeType? DateRangeType { get; set; }
    [System.Runtime.Serialization.DataMember]
    public string ClientTimeZone { get; set; } = "";
    /// <summary>
    /// Passed unchanged to the database function as call_area.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public int CallArea { get; set; }
    /// <summary>
    /// Matched against Group.Number. If no group has this number, the report is empty.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string GroupNumber { get; set; } = "";
    public int SelectionType { get; set; }
    public string? ExtensionDns { get; set; }
}
