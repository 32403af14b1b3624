/*
 * Serves agents-in-queue statistics as a paged OData result or a CSV file through a shared report
 * executor. Both actions fill a ReportAgentsInQueueStatisticsDataReaderServiceParams with the date
 * range, the queue string and the wait-interval string. They pass it with the injected data
 * service and the query options. The download takes no client time zone; it hands the executor the
 * server's TimeZoneInfo.Local and a sort by Dn, so whatever the executor does with the zone uses
 * the machine's zone rather than the caller's.
 */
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
    /// Only the X.Reports policy guards the class. Each action adds its own
    /// ConcurrencyRateLimiting, and only the download carries AllowTokenInQuery for access_token.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportAgentsInQueueStatisticsController : ODataController
    {
        /// <summary>
        /// Both fields come from dependency injection in the constructor and are not changed
        /// afterwards.
        /// </summary>
        private ReportAgentsInQueueStatisticsDataReaderService _dataService = null;
        private IReportExecutorService<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics> _reportExecutor;

        public ReportAgentsInQueueStatisticsController(
            ReportAgentsInQueueStatisticsDataReaderService dataService,
            IReportExecutorService<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Agents in queue Statistics report in paged elements
        /// </summary>
        /// <response code="200">Response</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed.</response>
        /// <response code="400"> $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [HttpGet]
        [ProducesResponseType(typeof(PageResult<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics>), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics>> GetAgentsInQueueStatisticsData([FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string waitInterval, ODataQueryOptions<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics> queryOptions)
        {
            // Both actions build identical params from identical inputs; the only differences on
            // this path are that no time zone and no ordering delegate are passed.
            return _reportExecutor.Paged(_dataService, queryOptions,
                new ReportAgentsInQueueStatisticsDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    WaitInterval = waitInterval
                });
        }

        /// <summary>
        /// Agents in queue Statistics in csv format.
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
        public IActionResult DownloadAgentsInQueueStatistics(
            [FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string waitInterval,
            ODataQueryOptions<_BRIVOLIA.Reports.Models.XAgentsInQueueStatistics> queryOptions
        )
        {
            // The time zone passed here belongs to the machine running the service and never
            // depends on the request. OrderBy(Dn) has no tie-breaker, so rows that share a Dn keep
            // whatever order the query source gives. Because EnsureStableOrdering is false, OData
            // adds no key ordering of its own.
            return _reportExecutor.File(
                _dataService,
                queryOptions,
                new ReportAgentsInQueueStatisticsDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    WaitInterval = waitInterval
                },
                TimeZoneInfo.Local,
                // this includes the sort order of CSV file
                query => query
                    .OrderBy(t => t.Dn)
                );
        }
    }
}
