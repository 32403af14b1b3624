/*
 * Serves the queue service-level statistics report as paged OData data or as a downloadable file.
 * Both actions build the same parameter object from the queue string, the date range and the wait
 * interval. They pass it, with the query options and the data reader, to the shared report
 * executor.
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
/// OData controller for the Statistic SLA report with CSV download support
/// </summary>

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportStatisticSlaController : ODataController
{
    private readonly ReportStatisticsSlaDataReaderService _dataService;

    private readonly IReportExecutorService<XStatisticSla> _reportExecutor;

    public ReportStatisticSlaController(ReportStatisticsSlaDataReaderService dataService,
        IReportExecutorService<XStatisticSla> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }

    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XStatisticSla>> GetStatisticSlaData([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string waitInterval, ODataQueryOptions<XStatisticSla> queryOptions)
    {
        // waitInterval is forwarded as the raw string without being parsed here, unlike the totals
        // controller, which rejects an unparsable interval by returning no rows.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportStatisticsSlaDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            WaitInterval = waitInterval,
        });
    }



    /// <summary>
    /// Only $filter, $orderby and $search are accepted on the download, and OData adds no stable
    /// key ordering.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadStatisticSla([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string waitInterval, ODataQueryOptions<XStatisticSla> queryOptions)
    {
        // Passes the server's local time zone and, unlike the overview download, no ordering
        // function.
        return _reportExecutor.File(_dataService, queryOptions, new ReportStatisticsSlaDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            WaitInterval = waitInterval
        }, TimeZoneInfo.Local);
    }
}
