/*
 * Serves the failed queue callbacks report as paged OData data or as a downloadable file. Both
 * actions pack the queue string and the date range into one parameter object. They pass it, with
 * the query options and the data reader, to the shared report executor. Unlike the chat report, no
 * extra type filter guards this controller, and the download takes its time zone from the caller
 * instead of the server.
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
/// OData controller for the Queue Failed Callbacks report with CSV download support
/// </summary>

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportQueueFailedCallbacksController : ODataController
{
    private readonly ReportQueueFailedCallbacksDataReaderService _dataService;

    private readonly IReportExecutorService<XQueueFailedCallbacks> _reportExecutor;

    public ReportQueueFailedCallbacksController(ReportQueueFailedCallbacksDataReaderService dataService,
        IReportExecutorService<XQueueFailedCallbacks> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }


    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XQueueFailedCallbacks>> GetQueueFailedCallbacksData([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, ODataQueryOptions<XQueueFailedCallbacks> queryOptions)
    {
        // The reader receives the date range and queue string exactly as bound from the URL, with
        // no checks that the start precedes the end.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportQueueFailedCallbacksDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
        });
    }



    /// <summary>
    /// The download accepts only $filter, $orderby and $search, and OData adds no stable key
    /// ordering to the query.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadQueueFailedCallbacks([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string? clientTimeZone, ODataQueryOptions<XQueueFailedCallbacks> queryOptions)
    {
        // clientTimeZone is optional and is forwarded as a string that may be null, where the
        // other report downloads pass TimeZoneInfo.Local.
        return _reportExecutor.File(_dataService, queryOptions, new ReportQueueFailedCallbacksDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr
        }, clientTimeZone);
    }

}
