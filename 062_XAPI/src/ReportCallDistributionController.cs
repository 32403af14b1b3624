/*
 * Serves a time-bucketed chart of call counts and a CSV export of it. Both endpoints first resolve
 * the client time zone, then share ApplyVisibilityFilter. That method parses the wait interval,
 * checks every requested queue and group against the tenant's report peers, and only then builds a
 * parameterized call to the database function. It returns an HTTP status together with an
 * IQueryable, so callers either pass the status through or use the rows. The chart endpoint hands
 * the unexecuted query to OData, while the download applies the OData options itself, caps the row
 * count and streams the rows into an in-memory CSV.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using XAPI.Extensions;

namespace XAPI
{
    /// <summary>
    /// this controller retrieves call distribution data
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.Reports")]
    public class ReportCallDistributionController : ODataController
    {
        /// <summary>
        /// The tenant supplies the queues and groups that may be reported on, and the context runs
        /// the raw SQL.
        /// </summary>
        private ITenant _tenant;
        private AppDbContext _context;
        public ReportCallDistributionController(AppDbContext DbContext, ITenant Tenant)
        {
            _context = DbContext;
            _tenant = Tenant;
        }

        /// <summary>
        /// Returns OK with an unexecuted query, or BadRequest with an empty queryable so the second
        /// element is never null. All checks run before any SQL is built, so a rejected request
        /// never reaches the database.
        /// </summary>
        private (HttpStatusCode, IQueryable<XTimeReportData>) ApplyVisibilityFilter(DateTimeOffset chartDate
                , string chartBy
                , bool includeInternalCalls
                , bool includeQueueCalls
                , string queueDnStr
                , string groupStr
                , TimeSpan tzOffset
                , string waitInterval)
        {
            // The wait interval uses TimeSpan text, so "00:00:30" gives 30 seconds, while text
            // that does not parse, such as "30s", ends the request with 400.
            if (!TimeSpan.TryParse(waitInterval, out var waitIntervalValue))
            {
                return (HttpStatusCode.BadRequest, new List<XTimeReportData>().AsQueryable());
            }

            // Both lists are space-separated, so " 800  801 " becomes ["800","801"]. Both strings
            // must be non-null, because Trim is called on them directly.
            var parsedQueueDnStr = queueDnStr.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);
            var parsedGroupStr = groupStr.Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries);

            // The reason why we validate queueDnStr, groupStr here instead of DB function is 
            // because we must be capable of ORing or ANDing these conditions so that we won't end up with
            // just one

            var availableQueuesDNs = _tenant.GetReportPeers()
                                            .Where(p => p.TypeOfPeer() == Models.XPeerType.Queue)
                                            .Select(q => q.Number);

            // Groups are matched on the peer's Number, the same member that is used for queues, so
            // groupStr has to hold those values.
            var availableGroupsNames = _tenant.GetReportPeers()
                                            .Where(p => p.TypeOfPeer() == Models.XPeerType.Group)
                                            .Select(g => g.Number);

            // All on an empty list is true, so an empty queueDnStr or groupStr passes. A single
            // unknown entry fails the whole request, for example "800 999" when only 800 is a
            // queue.
            bool isParsedQueueValid = parsedQueueDnStr.All(dn => availableQueuesDNs.Contains(dn));
            bool isParsedGroupValid = parsedGroupStr.All(name => availableGroupsNames.Contains(name));

            if (!isParsedQueueValid)
            {
                return (HttpStatusCode.BadRequest, new List<XTimeReportData>().AsQueryable());
            }

            if (!isParsedGroupValid)
            {
                return (HttpStatusCode.BadRequest, new List<XTimeReportData>().AsQueryable());
            }

            // FromSqlInterpolated sends each interpolated value as a database parameter instead of
            // splicing it into the text. The original space-separated queueDnStr and groupStr go
            // in as single parameters, and ORDER BY x_value returns the rows in X order.
            FormattableString query = $@"
                SELECT *
                FROM cl_outgoing_incoming(
                    {chartDate},
                    {chartBy},
                    {includeInternalCalls},
                    {includeQueueCalls},
                    {queueDnStr},
                    {groupStr},
                    {tzOffset},
                    {waitIntervalValue}
                ) AS t
                ORDER BY t.x_value";

            // Nothing runs here; the query executes only when OData or the download enumerates it.
            return (HttpStatusCode.OK, _context.TimeReportData.FromSqlInterpolated(query));
        }

        [HttpGet]
        [EnableQuery]
        [Microsoft.AspNetCore.Mvc.TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        public IActionResult GetCallDistributionData([FromODataUri] DateTimeOffset chartDate
                                                    , [FromODataUri] string chartBy
                                                    , [FromODataUri] bool includeInternalCalls
                                                    , [FromODataUri] bool includeQueueCalls
                                                    , [FromODataUri] string queueDnStr
                                                    , [FromODataUri] string groupStr
                                                    , [FromODataUri] string clientTimeZone
                                                    , [FromODataUri] string waitInterval)
        {
            TimeZoneInfo tz;
            // TZConvert accepts both IANA and Windows zone IDs. An unknown ID yields 400 with a
            // message key before any other check runs.
            if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out tz))
            {
                return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
            }

            // The zone's offset at the charted date is passed, for example +02:00 for a zone at
            // UTC+1 when that date falls in its summer time.
            var (statusCode, queryableReportData) = this.ApplyVisibilityFilter(chartDate, chartBy,
                                                        includeInternalCalls,
                                                        includeQueueCalls,
                                                        queueDnStr,
                                                        groupStr,
                                                        tz.GetUtcOffset(chartDate), waitInterval);

            if (statusCode != HttpStatusCode.OK)
            {
                return base.StatusCode((int)statusCode);
            }

            // EnableQuery applies $filter, $orderby and the other query options to this IQueryable
            // before it executes.
            return Ok(queryableReportData);
        }

        [HttpGet]
        [EnableQuery]
        [Microsoft.AspNetCore.Mvc.TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        public async Task<IActionResult> DownloadCallDistributionReport([FromODataUri] DateTimeOffset chartDate
                                                    , [FromODataUri] string chartBy
                                                    , [FromODataUri] bool includeInternalCalls
                                                    , [FromODataUri] bool includeQueueCalls
                                                    , [FromODataUri] string queueDnStr
                                                    , [FromODataUri] string groupStr
                                                    , [FromODataUri] string clientTimeZone
                                                    , [FromServices] ReportOptions reportOptions
                                                    , [FromODataUri] string waitInterval
                                                    , ODataQueryOptions<XTimeReportData> queryOptions
                                                    , CancellationToken cancellationToken
                                                )
        {
            TimeZoneInfo tz;
            if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out tz))
            {
                return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
            }

            var (statusCode, queryableReportData) = this.ApplyVisibilityFilter(chartDate, chartBy,
                                                        includeInternalCalls,
                                                        includeQueueCalls,
                                                        queueDnStr,
                                                        groupStr,
                                                        tz.GetUtcOffset(chartDate), 
                                                        waitInterval);

            if (statusCode != HttpStatusCode.OK)
            {
                return base.StatusCode((int)statusCode);
            }

            // ApplyTo returns a non-generic IQueryable, so OfType restores the element type. Take
            // caps the output at MaxReportRowsCount after filtering and ordering, and the
            // enumeration stops when the request is cancelled.
            var applyedQueryOptions = queryOptions.ApplyTo(queryableReportData)
                                        .OfType<XTimeReportData>()
                                        .Take(reportOptions.MaxReportRowsCount)
                                        .AsAsyncEnumerable()
                                        .WithCancellation(cancellationToken);

            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            await writer.WriteLineAsync($"X, Y1, Y2");
            await foreach (var item in applyedQueryOptions)
            {
                // A missing X becomes an empty cell and a missing Y becomes 0. The invariant
                // culture keeps 2.5 as "2.5" whatever the server locale, and every cell goes
                // through EscapeForCSV before the cells are joined.
                var itemsStr = string.Join(",", new string[] {
                                                item.XValue.HasValue? item.XValue.Value.ToClientTime(tz).ToString(reportOptions.ReportDateTimeFormat) : "",
                                                item.YValue1.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                item.YValue2.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    }.Select(item => item.EscapeForCSV()));

                await writer.WriteLineAsync(new StringBuilder(itemsStr), cancellationToken);
            }
            // Flushing moves the writer's buffered text into the MemoryStream, so the file is
            // complete. The writer is not disposed, because that would also close the stream that
            // File still has to read.
            await writer.FlushAsync(cancellationToken);

            // Rewinds the stream so the response is read from the first byte and not from the end
            // where writing stopped.
            stream.Position = 0;
            return File(stream, "application/octet-stream", "call_distribution.csv");
        }
    }
}
