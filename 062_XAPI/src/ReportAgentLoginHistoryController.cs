/*
 * Serves the agent login-history report as a paged OData result or a CSV file through a shared
 * report executor. Both actions pack the date range, the queue and agent strings and the client's
 * time zone into a ReportAgentLoginHistoryDataReaderServiceParams. Unlike the other reports, the
 * time zone therefore also reaches the data service on the paged path. The download passes the
 * time zone a second time as the executor's own argument and adds a three-level sort.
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
    /// IgnoreApi hides both actions from generated API descriptions. The X.Reports policy is
    /// checked by the authorization filter before model binding, so unauthorised callers never
    /// reach the parameter handling.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportAgentLoginHistoryController : ODataController
    {
        /// <summary>
        /// Set only by the constructor. Every call hands this service to the executor, and the
        /// controller keeps no other state between requests.
        /// </summary>
        private ReportAgentLoginHistoryDataReaderService _dataService = null;
        private IReportExecutorService<_BRIVOLIA.Reports.Models.XAgentLoginHistory> _reportExecutor;

        public ReportAgentLoginHistoryController(
            ReportAgentLoginHistoryDataReaderService dataService,
            IReportExecutorService<_BRIVOLIA.Reports.Models.XAgentLoginHistory> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Agent login history report in paged elements
        /// </summary>
        /// <response code="200">Response</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed.</response>
        /// <response code="400"> $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [HttpGet]
        [ProducesResponseType(typeof(PageResult<_BRIVOLIA.Reports.Models.XAgentLoginHistory>), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<_BRIVOLIA.Reports.Models.XAgentLoginHistory>> GetAgentLoginHistoryData([FromODataUri] string clientTimeZone, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string queueDnStr, [FromODataUri] string agentDnStr, ODataQueryOptions<_BRIVOLIA.Reports.Models.XAgentLoginHistory> queryOptions)
        {
            // This is the only paged action in these reports that sends the client's time zone,
            // and it goes inside the params object rather than to the executor.
            return _reportExecutor.Paged(_dataService, queryOptions,
                new ReportAgentLoginHistoryDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    AgentDnStr = agentDnStr,
                    ClientTimeZone = clientTimeZone
                });
        }

        /// <summary>
        /// Agent login history in csv format.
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
        public IActionResult DownloadAgentLoginHistory(
            [FromODataUri] string clientTimeZone, [FromODataUri] DateTimeOffset startDt, [FromODataUri] DateTimeOffset endDt, [FromODataUri] string queueDnStr,
            ODataQueryOptions<_BRIVOLIA.Reports.Models.XAgentLoginHistory> queryOptions, [FromODataUri] string agentDnStr
        )
        {
            // clientTimeZone is passed twice: inside the params for the data service and as the
            // executor's own argument. The first sort key drops everything before the first space
            // of Agent, so for "101 John Smith" IndexOf finds the space at 3 and the key becomes "
            // John Smith", with the space kept. A null Agent keeps a null key, so Substring is
            // never called on it. Ties are then broken by newest Day, then by newest loggedInDt.
            return _reportExecutor.File(
                _dataService,
                queryOptions,
                new ReportAgentLoginHistoryDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    AgentDnStr = agentDnStr,
                    ClientTimeZone = clientTimeZone
                },
                clientTimeZone,
                // this includes the sort order of CSV file
                query => query
                    .OrderBy(t => t.Agent == null ? t.Agent : t.Agent.Substring(t.Agent.IndexOf(" ")))
                    .ThenByDescending(t => t.Day)
                    .ThenByDescending(t => t.loggedInDt)
                );
        }
    }
}
