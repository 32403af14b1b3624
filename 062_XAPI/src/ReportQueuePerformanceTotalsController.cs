/*
 * Reports per-queue totals by calling a database function through raw SQL, then layers OData query
 * options on top. ApplyVisibilityFilter is the only source of rows for both actions: it parses the
 * wait interval, reads the current tenant's participant visibility and picks by tenant type which
 * rows the caller may see. The paged action applies the client's options and pages the result. The
 * download streams the same filtered rows as CSV straight into the response, capped at the
 * configured maximum row count.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using ExtensionUtils.Tenants;
using XAPI.Extensions;
using XAPI.Filters;

namespace XAPI;

/// <summary>
/// OData controller for the Queue Performance Totals report with CSV download support
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportQueuePerformanceTotalsController : ODataController
{
    private readonly AppDbContext _dbContext;

    private readonly ExtensionUtils.Tenants.ITenant _tenant;

    public ReportQueuePerformanceTotalsController(AppDbContext DbContext, ExtensionUtils.Tenants.ITenant Tenant)
    {
        _dbContext = DbContext;
        _tenant = Tenant;
    }


    /// <summary>
    /// Returns an empty query when waitInterval does not parse, when the tenant gives no
    /// participant visibility, or when the tenant is neither CommonTenant nor GroupTenant. For
    /// example, "00:00:20" parses to 20 seconds and is sent to the function as the wait interval.
    /// </summary>
    private IQueryable<XQueuePerformanceTotals> ApplyVisibilityFilter(DateTimeOffset periodFrom, DateTimeOffset periodTo, string? queueDns, string waitInterval)
    {
        if (!TimeSpan.TryParse(waitInterval, out TimeSpan wait))
        {
            return Enumerable.Empty<XQueuePerformanceTotals>().AsQueryable();
        }

        var participantVisibility = _tenant.GetParticipantDNsForReports(true, true, false);
        if (participantVisibility != null)
        {
            // FromSqlInterpolated turns every interpolated value into a database parameter rather
            // than text spliced into the SQL. Rows are grouped per queue. Extension answered and
            // dropped counts are summed, so extensions answering 3 and 2 calls give 5, while the
            // queue received count is taken with min instead of being added up across extension
            // rows.
            FormattableString query = $@"
                SELECT
	                s.queue_dn,
	                s.queue_display_name,
	                min(s.queue_received_count) AS queue_received_count,
	                sum(s.extension_answered_count) AS extension_answered_count,
	                sum(s.extension_dropped_count) AS extension_dropped_count
                FROM call_cent_get_extensions_statistics_by_queues_extended(
                    period_from := {periodFrom},
                    period_to := {periodTo},
                    queue_dns := {queueDns},
                    wait_interval := {wait},
                    members := {participantVisibility.Value.MDSScope},
                    observers := {participantVisibility.Value.ExcludeScope}
                ) AS s
                GROUP BY s.queue_dn, s.queue_display_name
                ORDER BY s.queue_display_name";

            // A CommonTenant sees every row the function returns for its members and observers.
            if (_tenant is ExtensionUtils.Tenants.CommonTenant)
            {
                return _dbContext.QueuePerformanceTotals.FromSqlInterpolated(query);
            }
            else if (_tenant is ExtensionUtils.Tenants.GroupTenant)
            {
                // A GroupTenant sees only rows whose QueueDn is one of its own queue numbers; EF
                // Core translates Contains on this array into the SQL it composes on top of the
                // raw query.
                var queues = _tenant.GetAll<SOLLAVEX.Configuration.Queue>().Select(q => q.Number).ToArray();
                return _dbContext.QueuePerformanceTotals.FromSqlInterpolated(query).Where(t => queues.Contains(t.QueueDn));
            }
        }

        return Enumerable.Empty<XQueuePerformanceTotals>().AsQueryable();
    }


    private static async IAsyncEnumerable<T> AsAsyncRows<T>(IQueryable<T> source, CancellationToken cancellationToken)
    {
        if (source is IAsyncEnumerable<T> asyncSource)
        {
            await foreach (var item in asyncSource.WithCancellation(cancellationToken))
                yield return item;
            yield break;
        }

        foreach (var item in source)
            yield return item;
    }


    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public async Task<PageResult<XQueuePerformanceTotals>> GetQueuePerformanceTotalsData([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string? queueDns, [FromODataUri] string waitInterval, ODataQueryOptions<XQueuePerformanceTotals> queryOptions, CancellationToken cancellationToken)
    {
        // ApplyTo returns a non-generic IQueryable, so OfType restores the element type before the
        // result is paged with the request's cancellation token.
        return await queryOptions.ApplyTo(ApplyVisibilityFilter(periodFrom, periodTo, queueDns, waitInterval))
             .OfType<XQueuePerformanceTotals>().ToPageResultAsync(Request, cancellationToken);
    }


    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadQueuePerformanceTotals([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string? queueDns, [FromODataUri] string waitInterval, [FromServices] ReportOptions reportOptions, ODataQueryOptions<XQueuePerformanceTotals> queryOptions, CancellationToken cancellationToken)
    {
        // The callback receives the response stream and writes a header followed by one line per
        // row. It uses the same visibility filter and client options as the paged action, and rows
        // beyond reportOptions.MaxReportRowsCount are dropped.
        return new FileCallbackResult(new Func<Stream, Microsoft.AspNetCore.Mvc.ActionContext, Task>( async (outputStream, ActionContext) =>
        {
            // leaveOpen keeps the response stream open when the writer is disposed; disposing the
            // writer in finally flushes buffered lines even when the loop throws.
            var writer = new StreamWriter(outputStream, leaveOpen: true);
            try
            {
                // Write CSV header
                await writer.WriteLineAsync("Queue,Queue Received,Extension Serviced,Extension Unanswered");

                // Stream data rows
                await foreach (var item in AsAsyncRows(queryOptions.ApplyTo(ApplyVisibilityFilter(periodFrom, periodTo, queueDns, waitInterval)).OfType<XQueuePerformanceTotals>()
                    .Take(reportOptions.MaxReportRowsCount), cancellationToken))
                {
                    // Null counts are written as 0, and the invariant culture keeps numbers free
                    // of locale-specific formatting. Each field passes through EscapeForCSV before
                    // joining, and the columns follow the header order; only the display name
                    // identifies the queue.
                    var csvLine = string.Join(",", new[]
                    {
                        item.QueueDisplayName ?? "",
                        item.QueueReceivedCount.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        item.ExtensionAnsweredCount.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        item.ExtensionDroppedCount.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture)
                    }.Select(item => ExtensionUtils.CountryExitCodeConverter.EscapeForCSV(item)));

                    // The request's cancellation token is passed to every write, so an aborted
                    // download stops the row loop.
                    await writer.WriteLineAsync(csvLine.AsMemory(), cancellationToken);
                }
            }
            finally
            {
                await writer.DisposeAsync();
            }
        }), new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/csv"), "queue_performance_totals.csv");
    }
}
