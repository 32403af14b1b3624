/*
 * Serves the queue performance overview report as paged OData data or as a file download. Both
 * actions gather the period, the optional queue list and the wait interval into one parameter
 * object. They pass it, with the client's OData options and the data reader, to the shared report
 * executor. The download additionally supplies the server's local time zone and a fixed ordering
 * function that the paged action does not use.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI;

/// <summary>
/// OData controller for the Queue Performance Overview report with CSV download support
/// </summary>

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportQueuePerformanceOverviewController : ODataController
{
    private readonly ReportQueuePerformanceOverviewDataReaderService _dataService;

    private readonly IReportExecutorService<XQueuePerformanceOverview> _reportExecutor;

    public ReportQueuePerformanceOverviewController(ReportQueuePerformanceOverviewDataReaderService dataService,
        IReportExecutorService<XQueuePerformanceOverview> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }



    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XQueuePerformanceOverview>> GetQueuePerformanceOverviewData([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string? queueDns, [FromODataUri] string waitInterval, ODataQueryOptions<XQueuePerformanceOverview> queryOptions)
    {
        // queueDns may be null, and waitInterval goes through as the raw string without being
        // parsed here, unlike the totals controller, which parses the interval itself.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportQueuePerformanceOverviewDataReaderServiceParams()
        {
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            QueueDns = queueDns,
            WaitInterval = waitInterval
        });
    }





    /// <summary>
    /// Restricts the download to $filter, $orderby and $search, and leaves out OData's stable key
    /// ordering.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadQueuePerformanceOverview([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string? queueDns, [FromODataUri] string waitInterval, ODataQueryOptions<XQueuePerformanceOverview> queryOptions)
    {
        return _reportExecutor.File(_dataService, queryOptions, new ReportQueuePerformanceOverviewDataReaderServiceParams()
        {
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            QueueDns = queueDns,
            WaitInterval = waitInterval
        },
            TimeZoneInfo.Local,
            query => query.OrderBy(t => t.QueueDisplayName).ThenBy(t => t.ExtensionDn)
        );
    }
}
