/*
 * Exposes the SLA breach report in two forms over the same data reader: a paged OData result and a
 * file download, and both are delegated to the report executor. Each action copies its URI
 * parameters into a new ReportBreachesSlaDataReaderServiceParams, so the two forms get the same
 * inputs. Only the download takes a client time zone and a default ordering, and it narrows the
 * OData options it accepts.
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
using System.Linq.Expressions;
using System.Threading.Tasks;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportBreachesSlaController : ODataController
    {
        /// <summary>
        /// Both fields are injected through the constructor and each request reads them without
        /// changing them.
        /// </summary>
        private readonly ReportBreachesSlaDataReaderService dataService;
        private readonly IReportExecutorService<XBreachesSla> reportExecutor;

        public ReportBreachesSlaController(
          ReportBreachesSlaDataReaderService dataService,
          IReportExecutorService<XBreachesSla> reportExecutor
          )
        {
            this.dataService = dataService;
            this.reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Get Report With X Extension
        /// </summary>
        /// <param name="queueDnStr">Selected Queue (multiple Queues so far not supported)</param>
        /// <param name="startDt">Start Date of report</param>
        /// <param name="endDt">End Date of time interval</param>
        /// <param name="waitInterval">SLA Limit</param>
        /// <param name="queryOptions">OData support request</param>
        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XBreachesSla>> GetBreachesSlaData(
          [FromODataUri] string queueDnStr,
          [FromODataUri] DateTimeOffset startDt,
          [FromODataUri] DateTimeOffset endDt,
          [FromODataUri] string waitInterval,
          ODataQueryOptions<XBreachesSla> queryOptions
          )
        {
            // The strings are passed on without parsing. Unlike the average waiting time
            // controller, this controller does not check the queue numbers or the wait interval.
            return this.reportExecutor.Paged(
              dataService,
              queryOptions,
              new ReportBreachesSlaDataReaderServiceParams
              {
                  StartDt = startDt,
                  EndDt = endDt,
                  QueueDnStr = queueDnStr,
                  WaitInterval = waitInterval
              }
            );
        }

        /// <summary>
        /// Get Report With APi Key
        /// </summary>
        /// <param name="queueDnStr">Selected Queue (multiple Queues so far not supported)</param>
        /// <param name="startDt">Start Date of report</param>
        /// <param name="endDt">End Date of time interval</param>
        /// <param name="waitInterval">SLA Limit</param>
        /// <param name="queryOptions">OData support request</param>
        [EnableQuery(
          EnsureStableOrdering = false,
          AllowedQueryOptions = Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.Filter
            | Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.OrderBy
            | Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.Search
        )]
        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadBreachesSla(
          [FromODataUri] string queueDnStr,
          [FromODataUri] DateTimeOffset startDt,
          [FromODataUri] DateTimeOffset endDt,
          [FromODataUri] string waitInterval,
          [FromODataUri] string clientTimeZone,
          ODataQueryOptions<XBreachesSla> queryOptions
        )
        {
            // The download allows only $filter, $orderby and $search, so $top and $skip are not
            // allowed here, and with EnsureStableOrdering off OData adds no key ordering of its
            // own. The last argument puts the newest calls first, and calls with the same CallTime
            // sort by Queue and then by CallerId. For example, two calls at the same time on
            // queues 800 and 801 list 800 first.
            return reportExecutor.File(
                dataService,
                queryOptions,
                new ReportBreachesSlaDataReaderServiceParams
                {
                    StartDt = startDt,
                    EndDt = endDt,
                    QueueDnStr = queueDnStr,
                    WaitInterval = waitInterval
                },
                clientTimeZone,
                query => query.OrderByDescending(t => t.CallTime).ThenBy(t => t.Queue).ThenBy(t => t.CallerId)
            );
        }


    }
}
