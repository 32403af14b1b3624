/*
 * Serves the ring group statistics report through two GET actions that do no work of their own.
 * Each action copies the period bounds and the ringGroupDns string into a new parameter object. It
 * hands that object, the injected data reader service and the OData query options to the shared
 * report executor. The paged action returns the executor's page task directly, and the download
 * returns its file result, so reading, filtering and output all happen inside those two services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using _BRIVOLIA.Reports.Models;
using XAPI.Services.Reports;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Reports")]
    public class ReportExtensionsStatisticsByRingGroupsController : ODataController
    {
        private readonly ReportExtensionsStatisticsByRingGroupsDataReaderService _dataService;
        private readonly IReportExecutorService<XExtensionsStatisticsByRingGroups> _reportExecutor;

        public ReportExtensionsStatisticsByRingGroupsController(
            ReportExtensionsStatisticsByRingGroupsDataReaderService dataService, 
            IReportExecutorService<XExtensionsStatisticsByRingGroups> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))] 
        public Task<PageResult<XExtensionsStatisticsByRingGroups>> GetExtensionsStatisticsByRingGroupsData(
            [FromODataUri] DateTimeOffset periodFrom, [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string ringGroupDns, ODataQueryOptions<XExtensionsStatisticsByRingGroups> queryOptions)
        {
            // The task is returned without awaiting, so the executor's result and any exception
            // pass straight back to the framework.
            return _reportExecutor.Paged<ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams>(_dataService, queryOptions, new ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams()
            {
                PeriodFrom = periodFrom,
                PeriodTo = periodTo,
                RingGroupDns = ringGroupDns
            });
        }

        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Count)] 
        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        [Filters.AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadExtensionsStatisticsByRingGroups(
            [FromODataUri] DateTimeOffset periodFrom, 
            [FromServices] ReportOptions reportOptions, 
            [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string ringGroupDns, ODataQueryOptions<XExtensionsStatisticsByRingGroups> queryOptions)
        {
            // The same data service serves both actions. The download also passes the server's
            // local time zone, and it passes null where the by-group download supplies an ordering
            // delegate.
            return _reportExecutor.File(_dataService, queryOptions, new ReportExtensionsStatisticsByRingGroupsDataReaderServiceParams()
            {
                PeriodFrom = periodFrom,
                PeriodTo = periodTo,
                RingGroupDns = ringGroupDns
            }, TimeZoneInfo.Local, null);
        }
    }
}
