/*
 * Serves the queue chat performance report in two forms: a paged OData result and a downloadable
 * file. Both actions build the same parameter object from the bound URL values. They hand it, with
 * the client's OData query options and the injected data reader, to the shared report executor, so
 * both forms read through one reader. Besides the report policy, every action passes through
 * ChatLogAllowedAttribute, and each action adds its own ConcurrencyRateLimiting filter.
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
/// OData controller for the Queue Chat Performance report with CSV download support
/// </summary>

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
[TypeFilter(typeof(ChatLogAllowedAttribute))]
public class ReportQueueChatPerformanceController : ODataController
{
    private readonly ReportQueueChatPerformanceDataReaderService _dataService;

    private readonly IReportExecutorService<XQueueChatPerformance> _reportExecutor;


    public ReportQueueChatPerformanceController(ReportQueueChatPerformanceDataReaderService dataService,
        IReportExecutorService<XQueueChatPerformance> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }


    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XQueueChatPerformance>> GetQueueChatPerformanceData([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, int participantType, ODataQueryOptions<XQueueChatPerformance> queryOptions)
    {
        // The executor gets the reader, the client's query options and the parameters exactly as
        // bound; neither the date range nor participantType is checked before it is passed on.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportQueueChatPerformanceDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            ParticipantType = participantType
        });
    }



    /// <summary>
    /// Only $filter, $orderby and $search pass validation here, so paging options such as $top or
    /// $skip are rejected on the download; EnsureStableOrdering = false stops OData from appending
    /// a key ordering.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadQueueChatPerformance([FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, int participantType, ODataQueryOptions<XQueueChatPerformance> queryOptions)
    {
        // Passes the server's local time zone, where the failed callbacks download forwards a zone
        // chosen by the caller.
        return _reportExecutor.File(_dataService, queryOptions, new ReportQueueChatPerformanceDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            ParticipantType = participantType
        }, TimeZoneInfo.Local);
    }
}
