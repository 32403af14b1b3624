/*
 * Serves the abandoned-queue-calls report as a paged OData result or as a CSV file, leaving all
 * data work to a shared report executor. Both actions build a
 * ReportAbandonedQueueCallsDataReaderServiceParams from the period bounds, the queue list string
 * and the wait-interval string. They pass it with the injected data service and the query options.
 * The CSV path adds the client's time zone and a fixed ordering delegate that the executor
 * receives along with the query. Unlike the chats report, the class carries no
 * ChatLogAllowedAttribute, so the X.Reports policy is its only access check.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.Linq;
using System.Threading.Tasks;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI
{
#pragma warning disable CS1591

    using XAPI.Services.Reports;

    /// <summary>
    /// The authorization policy covers both actions, but ConcurrencyRateLimiting sits on each
    /// action separately, so a new action needs that attribute added by hand.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportAbandonedQueueCallsController : ODataController
    {
        /// <summary>
        /// Assigned once in the constructor from dependency injection; the initialiser to null is
        /// overwritten before any action can run.
        /// </summary>
        private ReportAbandonedQueueCallsDataReaderService _dataService = null;
        private IReportExecutorService<XAbandonedQueueCalls> _reportExecutor;

        public ReportAbandonedQueueCallsController(
            ReportAbandonedQueueCallsDataReaderService dataService,
            IReportExecutorService<XAbandonedQueueCalls> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Abandoned queue calls report in paged elements
        /// </summary>
        /// <response code="200">Response</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed.</response>
        /// <response code="400"> $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [HttpGet]
        [ProducesResponseType(typeof(PageResult<XAbandonedQueueCalls>), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XAbandonedQueueCalls>> GetAbandonedQueueCallsData([FromODataUri] DateTimeOffset periodFrom, [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string queueDns, [FromODataUri] string waitInterval, ODataQueryOptions<XAbandonedQueueCalls> queryOptions)
        {
            // queueDns and waitInterval stay strings and are passed through unparsed, so this
            // controller does no format checking on them.
            return _reportExecutor.Paged(_dataService, queryOptions,
                new ReportAbandonedQueueCallsDataReaderServiceParams
                {
                    PeriodFrom = periodFrom,
                    PeriodTo = periodTo,
                    QueueDns = queueDns,
                    WaitInterval = waitInterval
                });
        }

        /// <summary>
        /// Abandoned queue calls in csv format, note the CallId, Duration and Status is only the display info of the last queue status entry (if any) of the call, so it does not reflect the final outcome of the call.
        /// </summary>
        /// <response code="200">Download file</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed or increase "maxApiConcurrentRequests" parameter in portconfig.xml.</response>
        /// <response code="400">The report returned more than 15000 records, please redefine parameters to lower number of records.
        /// Or $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [EnableQuery(EnsureStableOrdering = false,
           AllowedQueryOptions = AllowedQueryOptions.Skip | AllowedQueryOptions.OrderBy)]
        [HttpGet, Produces("text/csv")]
        [ProducesResponseType(typeof(FileResult), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadAbandonedQueueCalls(
            [FromODataUri] DateTimeOffset periodFrom, [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string queueDns,
            [FromODataUri] string waitInterval, [FromODataUri] string clientTimeZone,
            ODataQueryOptions<XAbandonedQueueCalls> queryOptions
        )
        {
            // Action parameters bind by name, so clientTimeZone sitting before queryOptions in
            // this signature does not matter. The delegate sorts by queue display name ascending
            // and, within one queue, by newest CallTimeForCsv first. For example, input rows Sales
            // 10:00, Billing 09:00, Sales 11:00 come out as Billing 09:00, Sales 11:00, Sales
            // 10:00.
            return _reportExecutor.File(
                _dataService,
                queryOptions,
                new ReportAbandonedQueueCallsDataReaderServiceParams
                {
                    PeriodFrom = periodFrom,
                    PeriodTo = periodTo,
                    QueueDns = queueDns,
                    WaitInterval = waitInterval
                },
                clientTimeZone,
                // this includes the sort order of CSV file
                query => query
                    .OrderBy(t => t.QueueDisplayName)
                    .ThenByDescending(t => t.CallTimeForCsv)
                );
        }
    }
}
