/*
 * Serves the abandoned-chats statistics report in two forms, a page of results for an OData query
 * and a CSV download, both built by one shared report executor. Each action copies its route and
 * query values into a new ReportAbandonedChatsStatisticsDataReaderServiceParams. It hands that
 * object, with the injected data service and the OData query options, to the executor, so the
 * controller reads no data itself. Only the download also passes the client's time zone to the
 * executor. Callers need the X.Reports policy, and ChatLogAllowedAttribute runs as a class-level
 * filter in front of both actions.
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

    /// <summary>
    /// IgnoreApi keeps both actions out of generated API descriptions. The authorization policy and
    /// the type filter on the class apply to every action below, so a new action inherits them
    /// without further attributes.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    [TypeFilter(typeof(ChatLogAllowedAttribute))]
    public class ReportAbandonedChatsStatisticsController : ODataController
    {
        /// <summary>
        /// Both fields are set only by the constructor from dependency injection and are never
        /// reassigned, so one controller instance always reports through the same data service and
        /// executor.
        /// </summary>
        private ReportAbandonedChatsStatisticsDataReaderService _dataService = null;
        private IReportExecutorService<XAbandonedChatsStatistics> _reportExecutor;

        public ReportAbandonedChatsStatisticsController(
            ReportAbandonedChatsStatisticsDataReaderService dataService,
            IReportExecutorService<XAbandonedChatsStatistics> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Abandoned chats Statistics report in paged elements
        /// </summary>
        /// <response code="200">Response</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed.</response>
        /// <response code="400"> $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [HttpGet]
        [ProducesResponseType(typeof(PageResult<XAbandonedChatsStatistics>), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XAbandonedChatsStatistics>> GetAbandonedChatsStatisticsData(
            [FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, int participantType, ODataQueryOptions<XAbandonedChatsStatistics> queryOptions)
        {
            // participantType is a plain int with no OData binding attribute and is passed on
            // unchecked. No time zone reaches the executor on this path, unlike the download.
            return _reportExecutor.Paged(_dataService, queryOptions,
                new ReportAbandonedChatsStatisticsDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    ParticipantType = participantType
                });
        }

        /// <summary>
        /// Abandoned chats Statistics in csv format. Note, the header may vary depending on Queue, Time Zone and Call Status, 
        /// use $orderby parameter to increment performance.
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
        public IActionResult DownloadAbandonedChatsStatistics(
            [FromODataUri] string queueDnStr, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt,
            int participantType,
            ODataQueryOptions<XAbandonedChatsStatistics> queryOptions, [FromODataUri] string clientTimeZone
        )
        {
            // clientTimeZone goes to the executor as its own argument, not inside the params
            // object. Unlike the other report downloads, no ordering delegate is supplied, so any
            // fixed order is left to the executor and the client's $orderby. The EnableQuery
            // attribute above admits only $skip and $orderby.
            return _reportExecutor.File(
                _dataService,
                queryOptions,
                new ReportAbandonedChatsStatisticsDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    ParticipantType = participantType
                },
                clientTimeZone
                );
        }
    }
}
