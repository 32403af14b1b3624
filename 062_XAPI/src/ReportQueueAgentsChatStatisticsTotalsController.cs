/*
 * Produces per-queue chat totals, answered and dealt-with counts summed over a date range, from
 * the database function fn_rpt__queue_agent_chat_stat. ApplyVisibilityFilter builds that query and
 * narrows it to what the current tenant may see, and both endpoints start from it. The data
 * endpoint applies the client's OData options and returns one page. The download endpoint applies
 * the same options, caps the row count and streams the rows out as CSV.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using SOLLAVEX.Configuration;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
[TypeFilter(typeof(ChatLogAllowedAttribute))]
public class ReportQueueAgentsChatStatisticsTotalsController(AppDbContext DbContext, ITenant Tenant) : Microsoft.AspNetCore.OData.Routing.Controllers.ODataController {
    private AppDbContext _dbContext = DbContext;
    private ITenant _tenant = Tenant;

    /// <summary>
    /// Apply visibility filter
    /// </summary>
    private IQueryable<XQueueAgentsChatStatisticsTotals> ApplyVisibilityFilter(string queueDnStr, DateTimeOffset startDt, DateTimeOffset endDt, int participantType) {
        // Maps the numeric participant type to the channel name the SQL function expects; any
        // value outside 0 to 4, such as 7, falls back to "all".
        var participant = participantType switch
        {
            0 => "all",
            1 => "facebook",
            2 => "smsrcs",
            3 => "webrtc",
            4 => "whatsapp",
            _ => "all"
        };

        
        // Grouping by queue and display name sums the function's rows into one row per queue. The
        // interpolated values are sent as database parameters, not spliced into the SQL text.
        FormattableString rawSqlQuery = $"""

                SELECT
                	t.queue,
                	t.queue_display_name,
                	sum(t.answered_count) AS answered_count,
                	sum(t.dealt_with_count) AS dealt_with_count
                FROM fn_rpt__queue_agent_chat_stat(
                    queue_dn_str := {queueDnStr},
                    start_dt := {startDt},
                    end_dt := {endDt},
                    participant := {participant}
                ) AS t
                GROUP BY t.queue, t.queue_display_name
                ORDER BY t.queue_display_name
                """;
        
        
        // Common tenants see every queue. Group tenants are limited to the numbers of their own
        // queues, applied as a filter over the raw SQL result. Any other tenant type gets an empty
        // result.
        if (_tenant is CommonTenant) {
            return _dbContext.QueueAgentsChatStatisticsTotals.FromSqlInterpolated(rawSqlQuery);
        } else if (_tenant is GroupTenant) {
            var queues = _tenant.GetAll<Queue>().Select(q => q.Number).ToArray();
            return _dbContext.QueueAgentsChatStatisticsTotals.FromSqlInterpolated(rawSqlQuery).Where(t => queues.Contains(t.Queue));
        }

        return _dbContext.QueueAgentsChatStatisticsTotals.FromSqlInterpolated(rawSqlQuery).Where(t => false); }

    /// <summary>
    /// Returns one page of totals; the DateTime arguments convert implicitly to DateTimeOffset when
    /// passed to ApplyVisibilityFilter.
    /// </summary>
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public async Task<Microsoft.AspNetCore.OData.Results.PageResult<XQueueAgentsChatStatisticsTotals>> GetQueueAgentsChatStatisticsTotalsData([FromODataUri] string queueDnStr, DateTime startDt, DateTime endDt, int participantType, ODataQueryOptions<XQueueAgentsChatStatisticsTotals> queryOptions, CancellationToken cancellationToken) {
        var visibilityFilteredQuery = ApplyVisibilityFilter(queueDnStr, startDt, endDt, participantType);
        // ApplyTo returns an untyped IQueryable, so OfType restores the element type that
        // ToPageResultAsync needs.
        var applyedQueryOptions = queryOptions.ApplyTo(visibilityFilteredQuery).OfType<XQueueAgentsChatStatisticsTotals>();
        return await applyedQueryOptions.ToPageResultAsync(Request, cancellationToken);
    }

    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Search | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Filter)]
    [Filters.AllowTokenInQuery]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public IActionResult DownloadQueueAgentsChatStatisticsTotals([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromServices] ReportOptions reportOptions, int participantType, ODataQueryOptions<XQueueAgentsChatStatisticsTotals> queryOptions, CancellationToken cancellationToken) {
    var visibilityFilteredQuery = ApplyVisibilityFilter(queueDnStr, startDt, endDt, participantType);
    // Rows are capped at MaxReportRowsCount after filtering and ordering. They are then read
    // asynchronously so the export stops when the request is cancelled.
    var applyedQueryOptions = queryOptions.ApplyTo(visibilityFilteredQuery).OfType<XQueueAgentsChatStatisticsTotals>().Take(reportOptions.MaxReportRowsCount).AsAsyncEnumerable()
        .WithCancellation(cancellationToken);

        return new XAPI.Extensions.FileCallbackResult(
        async (stream, _) =>
        {
            // leaveOpen keeps the response stream open when the writer is disposed, so disposing
            // only flushes and releases the writer.
            await using var writer = new StreamWriter(stream, leaveOpen: true);
            await writer.WriteLineAsync("Queue,Answered,Dealt With");

            await foreach (var chatStatisticsRecord in applyedQueryOptions) {

                // Fields follow the header order. Missing counts are written as 0, and numbers use
                // the invariant culture, so a count of 1234 is written as "1234" with no group
                // separator. Each field then goes through EscapeForCSV.
                var line = string.Join(',', new string?[]
                {
                    $"{chatStatisticsRecord.QueueDisplayName ?? ""}",
                    $"{chatStatisticsRecord.AnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}",
                    $"{chatStatisticsRecord.DealtWithCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}",
                }.Select(item => item.EscapeForCSV()));

                await writer.WriteLineAsync(line.AsMemory(), cancellationToken);
            }
        },
        new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/csv"),
        "queue_agents_chat_statistics_totals.csv");
    }
}
