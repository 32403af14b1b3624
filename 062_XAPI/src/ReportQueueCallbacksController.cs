/*
 * Serves the queue callbacks report through the shared report executor, which runs the callbacks
 * data reader with the client's OData options. Both endpoints pack the queue list and date range
 * into one parameter object. One endpoint returns a page of rows and the other a file.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportQueueCallbacksController(ReportQueueCallbacksDataReaderService dataService, IReportExecutorService<XQueueCallbacks> reportExecutor) : Microsoft.AspNetCore.OData.Routing.Controllers.ODataController {
        private ReportQueueCallbacksDataReaderService _dataService = dataService;
        private IReportExecutorService<XQueueCallbacks> _reportExecutor = reportExecutor;

        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<Microsoft.AspNetCore.OData.Results.PageResult<XQueueCallbacks>> GetQueueCallbacksData([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, ODataQueryOptions<XQueueCallbacks> queryOptions) {
            // No interval is involved here; the executor receives only the queue list and the date
            // range.
            return _reportExecutor.Paged(_dataService, queryOptions, new ReportQueueCallbacksDataReaderServiceParams {
                StartDt = startDt,
                EndDt = endDt,
                QueueDnStr = queueDnStr,
            });
        }

        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Search | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Filter)]
        [Filters.AllowTokenInQuery]
        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public IActionResult DownloadQueueCallbacks([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, ODataQueryOptions<XQueueCallbacks> queryOptions) {
            // The file is produced with TimeZoneInfo.Local, the server's own time zone, since this
            // endpoint accepts no client time zone.
            return _reportExecutor.File(_dataService, queryOptions, new ReportQueueCallbacksDataReaderServiceParams() {
                StartDt = startDt,
                EndDt = endDt,
                QueueDnStr = queueDnStr,
            }, TimeZoneInfo.Local);
        }
    }
}
