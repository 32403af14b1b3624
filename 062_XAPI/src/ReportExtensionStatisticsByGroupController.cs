/*
 * Serves the per-group extension statistics report as a paged GET and a file download, both
 * delegating to the shared report executor with the same data reader service. Each action packs
 * the period bounds, the group number and the integer call area into a new parameter object.
 * Neither action checks these values, so their meaning is left to the data service. The download
 * differs only in adding the local time zone and an ordering rule for the rows.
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
    public class ReportExtensionStatisticsByGroupController : ODataController
    {
        private readonly ReportExtensionStatisticsByGroupDataReaderService _dataService;
        private readonly IReportExecutorService<XExtensionStatisticsByGroup> _reportExecutor;

        public ReportExtensionStatisticsByGroupController(
            ReportExtensionStatisticsByGroupDataReaderService dataService, 
            IReportExecutorService<XExtensionStatisticsByGroup> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))] 
        public Task<PageResult<XExtensionStatisticsByGroup>> GetExtensionStatisticsByGroupData(string groupNumber,
            [FromODataUri] DateTimeOffset periodFrom, [FromODataUri] DateTimeOffset periodTo, int callArea, ODataQueryOptions<XExtensionStatisticsByGroup> queryOptions)
        {
            // The generic argument names the parameter type explicitly, and the data service
            // receives this object together with the client's OData query options.
            return _reportExecutor.Paged<ReportExtensionStatisticsByGroupDataReaderServiceParams>(_dataService, queryOptions, new ReportExtensionStatisticsByGroupDataReaderServiceParams()
            {
                PeriodFrom = periodFrom,
                PeriodTo = periodTo,
                GroupNumber = groupNumber,
                CallArea = callArea
            });
        }

        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Count)] 
        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        [Filters.AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadExtensionStatisticsByGroup(
            string groupNumber,
            [FromODataUri] DateTimeOffset periodFrom, 
            [FromODataUri] DateTimeOffset periodTo, 
            int callArea, ODataQueryOptions<XExtensionStatisticsByGroup> queryOptions)
        {
            // The delegate given here orders the query by Dn, while the ring group and chat
            // downloads pass null in this slot.
            return _reportExecutor.File(_dataService, queryOptions, new ReportExtensionStatisticsByGroupDataReaderServiceParams()
            {
                PeriodFrom = periodFrom,
                PeriodTo = periodTo,
                GroupNumber = groupNumber,
                CallArea = callArea
            }, TimeZoneInfo.Local, query => query.OrderBy(t => t.Dn));
        }
    }
}
