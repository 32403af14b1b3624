/*
 * Serves detailed per-queue statistics both as a paged OData result and as a file download. Each
 * endpoint packs the queue list, the period and the wait interval into one parameter object.
 * Everything else, including running the reader service, is left to the shared report executor.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Services.Reports;

namespace XAPI
{
    /// <summary>
    /// this controller retrieves detailed queues statistics data
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.Reports")]
    public class ReportDetailedQueueStatisticsController : ODataController
    {
        private ReportQueueDetailedStatisticsDataReaderService _reportService;
        private IReportExecutorService<XDetailedQueueStatistics> _reportExecutor;
        public ReportDetailedQueueStatisticsController(ReportQueueDetailedStatisticsDataReaderService dataService, IReportExecutorService<XDetailedQueueStatistics> reportExecutor)
        {
            this._reportService = dataService;
            this._reportExecutor = reportExecutor;
        }

        [HttpGet]
        [Microsoft.AspNetCore.Mvc.TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        public Task<PageResult<XDetailedQueueStatistics>> GetDetailedQueueStatisticsData([FromODataUri] string queueDnStr
                            , [FromODataUri] DateTimeOffset startDt
                            , [FromODataUri] DateTimeOffset endDt
                            , [FromODataUri] String waitInterval
                            , ODataQueryOptions<XDetailedQueueStatistics> queryOptions)
        {

            // Nothing is checked here; queueDnStr and the waitInterval text are forwarded to the
            // executor unparsed.
            return this._reportExecutor.Paged<ReportQueueDetailedStatisticsDataReaderServiceParams>
                                            (this._reportService, queryOptions,
                                             new ReportQueueDetailedStatisticsDataReaderServiceParams()
                                             {
                                                 StartDt = startDt,
                                                 EndDt = endDt,
                                                 QueueDnStr = queueDnStr,
                                                 WaitInterval = waitInterval,
                                             });
        }

        /// <summary>
        /// Only $filter, $orderby and $search are allowed, so OData rejects other options such as
        /// $top with 400. Stable ordering is off, so no key order is appended.
        /// </summary>
        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
        [HttpGet]
        [Microsoft.AspNetCore.Mvc.TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        [Filters.AllowTokenInQueryAttribute("access_token")]
        public IActionResult DownloadDetailedQueueStatistics([FromODataUri] string queueDnStr
                    , [FromODataUri] DateTimeOffset startDt
                    , [FromODataUri] DateTimeOffset endDt
                    , [FromODataUri] string waitInterval
                    , ODataQueryOptions<XDetailedQueueStatistics> queryOptions)
        {
            // Unlike the call log export, this endpoint takes no client zone and passes the
            // server's local time zone instead. The parameter object must stay in step with the
            // one in the paged endpoint.
            return this._reportExecutor.File<ReportQueueDetailedStatisticsDataReaderServiceParams>
                                            (this._reportService, queryOptions,
                                                new ReportQueueDetailedStatisticsDataReaderServiceParams()
                                                {
                                                    StartDt = startDt,
                                                    EndDt = endDt,
                                                    QueueDnStr = queueDnStr,
                                                    WaitInterval = waitInterval
                                                },
                                                TimeZoneInfo.Local);
        }
    }
}
