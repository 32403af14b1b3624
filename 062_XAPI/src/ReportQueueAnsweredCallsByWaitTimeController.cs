/*
 * Serves the answered-calls-by-wait-time queue report by forwarding every request to the shared
 * report executor, together with the data reader service. Both endpoints pack the queue list, date
 * range and answer interval into one parameter object. The executor runs the reader with the
 * client's OData options and returns either a page or a file. Only the download takes a client
 * time zone, which it hands to the executor alongside the parameters.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportQueueAnsweredCallsByWaitTimeController(ReportQueueAnsweredCallsByWaitDataReaderService dataService, IReportExecutorService<XQueueAnsweredCallsByWaitTime> reportExecutor) : Microsoft.AspNetCore.OData.Routing.Controllers.ODataController {
    private ReportQueueAnsweredCallsByWaitDataReaderService _dataService = dataService;
    private IReportExecutorService<XQueueAnsweredCallsByWaitTime> _reportExecutor = reportExecutor;

    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<Microsoft.AspNetCore.OData.Results.PageResult<XQueueAnsweredCallsByWaitTime>> GetQueueAnsweredCallsByWaitTimeData([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string answerInterval, ODataQueryOptions<XQueueAnsweredCallsByWaitTime> queryOptions) {
        // answerInterval is passed on as the raw string received in the request; the controller
        // does no parsing or validation of it.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportQueueAnsweredCallsByWaitDataReaderServiceParams {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            AnswerInterval = answerInterval
        });
    }

    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Search | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Filter)]
    [Filters.AllowTokenInQuery]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public IActionResult DownloadQueueAnsweredCallsByWaitTime([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string answerInterval, [FromODataUri] string clientTimeZone, ODataQueryOptions<XQueueAnsweredCallsByWaitTime> queryOptions)
    {
        // Uses the same parameter object as the paged call, while clientTimeZone goes to the
        // executor as a separate argument outside that object.
        return _reportExecutor.File(_dataService, queryOptions, new ReportQueueAnsweredCallsByWaitDataReaderServiceParams()
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            AnswerInterval = answerInterval
        }, clientTimeZone);
        
    }
}
