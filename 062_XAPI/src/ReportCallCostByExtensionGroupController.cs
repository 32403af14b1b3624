/*
 * Exposes call cost per extension group as a paged OData result or as a file download. The report
 * executor builds both over the same data reader. Each action packs the period bounds, the group
 * filter and the call class into a new params object. The download also passes the client time
 * zone and a default ordering.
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
    public class ReportCallCostByExtensionGroupController : ODataController
    {
        private readonly ReportCallCostByExtensionGroupDataReaderService dataService;
        private readonly IReportExecutorService<XCallCostByExtensionGroup> reportExecutor;

        public ReportCallCostByExtensionGroupController(
          ReportCallCostByExtensionGroupDataReaderService dataService,
          IReportExecutorService<XCallCostByExtensionGroup> reportExecutor
          )
        {
            this.dataService = dataService;
            this.reportExecutor = reportExecutor;
        }

        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XCallCostByExtensionGroup>> GetCallCostByExtensionGroupData(
          [FromODataUri] DateTimeOffset periodFrom,
          [FromODataUri] DateTimeOffset periodTo,
          [FromODataUri] string groupFilter,
          int callClass,
          ODataQueryOptions<XCallCostByExtensionGroup> queryOptions
          )
        {
            // callClass is bound by ordinary model binding instead of the OData URI formatter. The
            // period bounds and groupFilter are passed on as received, and this controller does
            // not check them.
            return this.reportExecutor.Paged(
              dataService,
              queryOptions,
              new ReportCallCostByExtensionGroupDataReaderServiceParams
              {
                  PeriodFrom = periodFrom,
                  PeriodTo = periodTo,
                  GroupFilter = groupFilter,
                  CallClass = callClass
              }
            );
        }

        /// <summary>
        /// The download allows only $filter, $orderby and $search. With EnsureStableOrdering off,
        /// OData adds no key ordering of its own.
        /// </summary>
        [EnableQuery(
            EnsureStableOrdering = false,
            AllowedQueryOptions = Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.Filter
                | Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.OrderBy
                | Microsoft.AspNetCore.OData.Query.AllowedQueryOptions.Search
        )]
        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadCallCostByExtensionGroup(
          [FromODataUri] DateTimeOffset periodFrom,
          [FromODataUri] DateTimeOffset periodTo,
          [FromODataUri] string groupFilter,
          int callClass,
          [FromODataUri] string clientTimeZone,
          ODataQueryOptions<XCallCostByExtensionGroup> queryOptions
        )
        {
            // Unlike the paged action, this action returns IActionResult and takes clientTimeZone.
            // The ordering it supplies puts the latest StartTime first and has no tie-breaker, so
            // rows with equal StartTime keep the order in which the source returns them.
            return reportExecutor.File(
                 dataService,
                 queryOptions,
                 new ReportCallCostByExtensionGroupDataReaderServiceParams
                 {
                     PeriodFrom = periodFrom,
                     PeriodTo = periodTo,
                     GroupFilter = groupFilter,
                     CallClass = callClass
                 },
                 clientTimeZone,
                 query => query.OrderByDescending(t => t.StartTime)
             );
        }
    }
}
