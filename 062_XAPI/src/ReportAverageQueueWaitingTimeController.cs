/*
 * Serves average queue waiting time as chart data, either as an OData query or as a CSV file. Both
 * actions resolve the client time zone, then call ApplyVisibilityFilter, which parses the wait
 * interval and checks every requested queue against the tenant's report peers before it builds a
 * database function call. The JSON action returns the query without running it, and OData shapes
 * it. The download applies the OData options itself, caps the row count and writes the rows into
 * an in-memory CSV.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportAverageQueueWaitingTimeController : ODataController
    {
        private readonly AppDbContext DbContext;
        private readonly ITenant Tenant;

        public ReportAverageQueueWaitingTimeController(
            AppDbContext DbContext,
            ITenant Tenant)
        {
            this.DbContext = DbContext;
            this.Tenant = Tenant;

        }

        /// <summary>
        /// Returns a status together with the query so that callers can turn a failure into a bare
        /// status code. On failure the query is an empty placeholder. waitInterval must parse as a
        /// TimeSpan: "00:00:20" gives twenty seconds.
        /// </summary>
        private (HttpStatusCode, IQueryable<XTimeReportData>) ApplyVisibilityFilter(DateTimeOffset chartDate, string chartBy, string queueDnStr, TimeSpan tzOffset, string waitInterval)
        {
            if (!TimeSpan.TryParse(waitInterval, out var _waitInterval))
            {
                return (HttpStatusCode.BadRequest, Enumerable.Empty<XTimeReportData>().AsQueryable());
            }
            // Queue numbers are separated by spaces, so "  800  801 " yields ["800","801"]. A
            // blank string gives no entries, and All over no entries is true, so a blank string
            // passes the check below.
            var queues = queueDnStr.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);

            var availableQueuesDNs = Tenant.GetReportPeers().Where(p => p.TypeOfPeer() == XPeerType.Queue).Select(q => q.Number);
            // One number that is not a queue among the tenant's report peers rejects the whole
            // request.
            if (!queues.All(dn => availableQueuesDNs.Contains(dn)))
            {
                return (HttpStatusCode.BadRequest, Enumerable.Empty<XTimeReportData>().AsQueryable());
            }

            // FromSqlInterpolated sends each interpolated value as a database parameter instead of
            // splicing it into the SQL text. The function receives the whole queueDnStr string,
            // not the split array, and the rows come back sorted by x_value.
            FormattableString sql = $@"
                SELECT *
                FROM call_cent_chart_queue_proc(
                    {queueDnStr},
                    {chartDate},
                    {chartBy},
                    true,
                    {tzOffset},
                    {_waitInterval}
                ) AS t
                ORDER BY t.x_value";

            return (HttpStatusCode.OK, DbContext.TimeReportData.FromSqlInterpolated(sql));
        }

        [HttpGet]
        [EnableQuery]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public IActionResult GetAverageQueueWaitingTimeData([FromODataUri] DateTimeOffset chartDate, [FromODataUri] string chartBy, [FromODataUri] string queueDnStr, [FromODataUri] string waitInterval, [FromODataUri] string clientTimeZone)
        {
            // TimeZoneConverter accepts both Windows and IANA zone ids. Only the zone's UTC
            // offset at the chart date is passed on to the query.
            if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
            {
                return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
            }
            var (statusCode, query) = ApplyVisibilityFilter(chartDate, chartBy, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);
            if (statusCode != HttpStatusCode.OK)
            {
                return StatusCode((int)statusCode);
            }

            return Ok(query);
        }

        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public async Task<IActionResult> DownloadAverageQueueWaitingTimeReport(
            [FromODataUri] DateTimeOffset chartDate,
            [FromServices] ReportOptions reportOptions,
            [FromODataUri] string chartBy,
            [FromODataUri] string queueDnStr,
            [FromODataUri] string waitInterval,
            [FromODataUri] string clientTimeZone,
            ODataQueryOptions<XTimeReportData> queryOptions,
            CancellationToken cancellationToken
        )
        {
            if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
            {
                return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
            }
            var (statusCode, query) = ApplyVisibilityFilter(chartDate, chartBy, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);
            if (statusCode != HttpStatusCode.OK)
            {
                return StatusCode((int)statusCode);
            }

            // ApplyTo returns a non-generic IQueryable, so OfType restores the row type. Take
            // comes after the client's filter and ordering, so MaxReportRowsCount limits the
            // filtered result. The rows are then streamed with the request's cancellation token.
            var applyedQueryOptions = queryOptions
                .ApplyTo(query)
                .OfType<XTimeReportData>()
                .Take(reportOptions.MaxReportRowsCount)
                .AsAsyncEnumerable()
                .WithCancellation(cancellationToken);

            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            await writer.WriteLineAsync("X, Y1, Y2");
            await foreach (var item in applyedQueryOptions)
            {
                // A missing X gives an empty cell and missing Y values give 0. Numbers use the
                // invariant culture, so 12.5 is written as "12.5" whatever the server culture is.
                // Each cell passes through EscapeForCSV before the cells are joined.
                var text = string.Join(",", new string[] {
                        item.XValue.HasValue ? item.XValue.Value.ToClientTime(tz).ToString(reportOptions.ReportDateTimeFormat) : "",
                        item.YValue1.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                        item.YValue2.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                    }.Select(item => ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item))
                );
                await writer.WriteLineAsync(new StringBuilder(text), cancellationToken);
            }
            // Flushing moves the buffered text into the stream, and rewinding lets File read from
            // the start; without both steps the download would come out empty or cut short. The
            // writer is not disposed, because disposing it would also close the stream.
            await writer.FlushAsync(cancellationToken);
            stream.Position = 0;

            return File(stream, "application/octet-stream", $"average_queue_waiting_time.csv");
        }
    }
}
