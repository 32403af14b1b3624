/*
 * Builds the extension statistics report directly from a database function instead of through the
 * shared report executor. A private helper asks the tenant which participants the caller may see
 * and, when an answer comes back, composes a call to cl_get_extension_statistics with those lists;
 * otherwise it yields an empty query. The paged action layers the client's OData options on that
 * query and pages it. The download reuses the helper, caps the row count and writes one CSV line
 * per row as rows arrive.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Reports.Extensions;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using XAPI.Extensions;
using Microsoft.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using ExtensionUtils.Tenants;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportExtensionStatisticsController : ODataController
    {
        private readonly AppDbContext _db;
        private readonly ITenant _tenant;

        public ReportExtensionStatisticsController(AppDbContext DbContext, ITenant Tenant)
        {
            _db = DbContext;
            _tenant = Tenant;
        }

        /// <summary>
        /// Returns a composable query rather than results, so the OData filtering and ordering
        /// added later are translated into SQL around the function call.
        /// </summary>
        private IQueryable<XExtensionStatistics> ApplyVisibilityFilter(
            DateTimeOffset periodFrom, 
            DateTimeOffset periodTo, 
            string extensionFilter, 
            int callArea)
        {
            // A null result means no member and observer lists are available for reports, and the
            // empty branch below is taken.
            var dns = _tenant.GetParticipantDNsForReports(true, false, false);

            if (dns != null)
            {
                // FromSqlInterpolated sends each interpolated value as a database parameter
                // instead of splicing it into the SQL text. Queue calls are always included and no
                // wait interval is passed.
                FormattableString query = $@"
                SELECT *
                FROM cl_get_extension_statistics(
                    period_from := {periodFrom.UtcDateTime},
                    period_to := {periodTo.UtcDateTime},
                    extension_filter := {extensionFilter},
                    call_area := {callArea},
                    include_queue_calls := true,
                    wait_interval := null,
                    members := {dns.Value.Item1},
                    observers := {dns.Value.Item2}
                ) AS t
                ORDER BY t.display_name_";

                return _db.ExtensionStatistics.FromSqlInterpolated(query);
            }
            else
            {
                return Enumerable.Empty<XExtensionStatistics>().AsQueryable();
            }
        }

        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))] 
        public async Task<PageResult<XExtensionStatistics>> GetExtensionStatisticsData(
            [FromODataUri] DateTimeOffset periodFrom, 
            [FromODataUri] DateTimeOffset periodTo, 
            [FromODataUri] string extensionFilter, 
            int callArea, 
            ODataQueryOptions<XExtensionStatistics> queryOptions, 
            CancellationToken cancellationToken)
        {
            var visibilityFiltered = ApplyVisibilityFilter(periodFrom, periodTo, extensionFilter, callArea);

            // ApplyTo returns a non-generic IQueryable, so OfType restores the element type that
            // paging needs.
            var query = queryOptions.ApplyTo(visibilityFiltered).OfType<XExtensionStatistics>();

            return await query.ToPageResultAsync(Request, cancellationToken);
        }

        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Count)]
        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        [Filters.AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadExtensionStatistics(
            [FromODataUri] DateTimeOffset periodFrom, 
            [FromODataUri] DateTimeOffset periodTo,
            [FromServices] ReportOptions reportOptions, 
            [FromODataUri] string extensionFilter, 
            int callArea, 
            ODataQueryOptions<XExtensionStatistics> queryOptions, 
            CancellationToken cancellationToken)
        {
            return new FileCallbackResult(async (outputStream, _) =>
            {
                // leaveOpen keeps the response stream open when the writer is disposed, and
                // disposal at the end of the callback flushes any buffered lines.
                await using var writer = new StreamWriter(outputStream, leaveOpen: true);

                // The header names eight columns, matching the eight values built for each row
                // below.
                await writer.WriteLineAsync("Agent Extension,Inbound Answered,Inbound Unanswered,Outbound Answered,Outbound Unanswered,Total Answered,Total Unanswered,Total Talking Time");
                // Take caps the file at MaxReportRowsCount rows after the client's filter and
                // order are applied. Rows are read asynchronously one at a time rather than loaded
                // as a list first, and the cancellation token stops the read.
                await foreach (var item in
                    (queryOptions.ApplyTo(ApplyVisibilityFilter(periodFrom, periodTo, extensionFilter, callArea)).OfType<XExtensionStatistics>()
                        .Take(reportOptions.MaxReportRowsCount))
                    .AsAsyncEnumerable()
                    .WithCancellation(cancellationToken))
                {
                    // Missing counts become zero, and the totals are computed here rather than
                    // read: 3 inbound and 2 outbound answered calls give Total Answered 5. The
                    // talking time column adds the two answered durations before formatting.
                    var items = new[]
                    {
                        item.DisplayName ?? "",
                        item.InboundAnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                        item.InboundUnansweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                        item.OutboundAnsweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                        item.OutboundUnansweredCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                        (item.InboundAnsweredCount.GetValueOrDefault() + item.OutboundAnsweredCount.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture),
                        (item.InboundUnansweredCount.GetValueOrDefault() + item.OutboundUnansweredCount.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture),
                        (
                            (item.InboundAnsweredTalkingDur.GetValueOrDefault() + item.OutboundAnsweredTalkingDur.GetValueOrDefault()))
                            .ToFullHoursMinutesSecondsString()
                    };
                    // Every field, including the numbers, goes through EscapeForCSV before the
                    // values are joined with commas.
                    var line = String.Join(",", items.Select(item => CountryExitCodeConverter.EscapeForCSV(item)));

                    await writer.WriteLineAsync(line.AsMemory(), cancellationToken);
                }
            }, new MediaTypeHeaderValue("text/csv"), "extension_statistics.csv");
        }
    }
}
