/*
 * Returns a chart of answered and unanswered queue calls, one X value with two Y values per row,
 * computed by the database procedure call_cent_chart_queue_proc. ApplyVisibilityFilter validates
 * the wait interval and the requested queues before building the query, and reports failure as a
 * status code instead of throwing. The data endpoint resolves the client time zone and returns the
 * query for EnableQuery to finish. The download endpoint applies the options itself and buffers
 * the whole CSV in memory before sending it.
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
using System.Net;
using System.Text;
using TimeZoneConverter;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportQueueAnUnCallsController(AppDbContext DbContext, ITenant Tenant) : Microsoft.AspNetCore.OData.Routing.Controllers.ODataController {
    private AppDbContext _dbContext = DbContext;
    private ITenant _tenant = Tenant;

    /// <summary>
    /// Apply visibility filter
    /// </summary>
    private (HttpStatusCode, IQueryable<XTimeReportData>) ApplyVisibilityFilter(DateTimeOffset chartDate, string chartBy, string queueDnStr, TimeSpan tzOffset, string waitInterval) {
        // The wait interval must parse as a TimeSpan, for example "00:00:30" for 30 seconds;
        // anything else ends the request with 400.
        if (!TimeSpan.TryParse(waitInterval, out var waitIntervalTs)) {
            return (HttpStatusCode.BadRequest, Enumerable.Empty<XTimeReportData>().AsQueryable());
        }

        // Queue numbers are space separated, so " 100  101 " gives "100" and "101". Each must be a
        // queue among the tenant's report peers, otherwise the result is 400. An empty or blank
        // string yields no entries, which All accepts.
        var queueDNsList = queueDnStr.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
        var availableQueuesDNs = _tenant.GetReportPeers().Where(p => p.TypeOfPeer() == XPeerType.Queue).Select(q => q.Number);
        if (!queueDNsList.All(dn => availableQueuesDNs.Contains(dn))) {
            return (HttpStatusCode.BadRequest, Enumerable.Empty<XTimeReportData>().AsQueryable());
        }
        
        // The fourth procedure argument is always NULL. The offset and wait interval are sent as
        // parameters, and rows come back ordered by x_value.
        FormattableString rawSqlQuery = $"""

                SELECT *
                FROM call_cent_chart_queue_proc(
                    {queueDnStr},
                    {chartDate},
                    {chartBy},
                    NULL,
                    {tzOffset},
                    {waitIntervalTs}
                ) AS t
                ORDER BY t.x_value
                """;
        
        return (HttpStatusCode.OK, _dbContext.TimeReportData.FromSqlInterpolated(rawSqlQuery));
    }

    [HttpGet]
    [EnableQuery]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public IActionResult GetQueueAnUnCallsData([FromODataUri] DateTimeOffset chartDate, [FromODataUri] string chartBy, [FromODataUri] string queueDnStr, [FromODataUri] string clientTimeZone, [FromODataUri] string waitInterval)
    {
        // Unknown time zone names are rejected with a message key. The zone's offset in effect at
        // chartDate, including any daylight-saving adjustment, reaches the query.
        if (!TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }
        
        var (status, queryResult) = ApplyVisibilityFilter(chartDate, chartBy, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);
        if (status != HttpStatusCode.OK)
        {
            return StatusCode((int)status);
        }
        // The query is returned unexecuted, so EnableQuery applies the OData options before it
        // runs.
        return Ok(queryResult);
    }

    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public async Task<IActionResult> DownloadQueueAnUnCallsReport([FromODataUri] DateTimeOffset chartDate, [FromODataUri] string chartBy, [FromODataUri] string queueDnStr, [FromODataUri] string clientTimeZone, [FromODataUri] string waitInterval, [FromServices] ReportOptions reportOptions, ODataQueryOptions<XTimeReportData> queryOptions, CancellationToken cancellationToken) {
        
        if (!TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }
        
        var (status, queryResult) = ApplyVisibilityFilter(chartDate, chartBy, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);
        if (status != HttpStatusCode.OK)
        {
            return StatusCode((int)status);
        }
        // The client's OData options are applied here directly, and the row count is capped at
        // MaxReportRowsCount.
        var applyedQueryOptions = queryOptions.ApplyTo(queryResult).OfType<XTimeReportData>().Take(reportOptions.MaxReportRowsCount).AsAsyncEnumerable().WithCancellation(cancellationToken);
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream);
        await writer.WriteLineAsync("X, Y1, Y2");
        await foreach (var item in applyedQueryOptions) {
            // A missing X becomes an empty field; otherwise X is converted to the client's zone
            // and formatted with ReportDateTimeFormat. Missing Y values are written as 0.
            var str = string.Join(',', new string?[]
                {
                    $"{(item.XValue.HasValue ? item.XValue.Value.ToClientTime(tz).ToString(reportOptions.ReportDateTimeFormat) : "")}",
                    $"{item.YValue1.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}",
                    $"{item.YValue2.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}"
                }.Select(item => item.EscapeForCSV()));
            await writer.WriteLineAsync(new StringBuilder(str), cancellationToken);
        }

        // The writer buffers, so it must be flushed before rewinding or the file could be cut
        // short. It is not disposed, since that would also close the stream File still has to
        // send.
        await writer.FlushAsync(cancellationToken);
        stream.Position = 0;
        return File(stream, "application/octet-stream", "queue_answered_unanswered_calls.csv");
    }
}
