/*
 * Serves ring group statistics as paged OData data or as a downloadable file. Both actions put the
 * period and the ring group list into one parameter object. They pass it, with the client's query
 * options and the data reader, to the shared report executor. Both actions share the report policy
 * and the ConcurrencyRateLimiting filter.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Filters;
using XAPI.Services.Reports;

namespace XAPI;

/// <summary>
/// OData controller for the Ring Group Statistics report with CSV download support
/// </summary>

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportRingGroupStatisticsController : ODataController
{
    private readonly ReportRingGroupStatisticsDataReaderService _dataService;

    private readonly IReportExecutorService<XRingGroupStatistics> _reportExecutor;


    public ReportRingGroupStatisticsController(ReportRingGroupStatisticsDataReaderService dataService,
        IReportExecutorService<XRingGroupStatistics> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }


    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XRingGroupStatistics>> GetRingGroupStatisticsData([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string ringGroupDns, ODataQueryOptions<XRingGroupStatistics> queryOptions)
    {
        // ringGroupDns is declared non-nullable and, like the period bounds, is forwarded without
        // any checks.
        return _reportExecutor.Paged(_dataService, queryOptions, new ReportRingGroupStatisticsDataReaderServiceParams()
        {
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            RingGroupDns = ringGroupDns
        });
    }




    /// <summary>
    /// The download accepts only $filter, $orderby and $search, and skips OData's stable key
    /// ordering.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [AllowTokenInQuery()]
    public IActionResult DownloadRingGroupStatistics([FromODataUri] DateTimeOffset periodFrom,
        [FromODataUri] DateTimeOffset periodTo, [FromODataUri] string ringGroupDns, ODataQueryOptions<XRingGroupStatistics> queryOptions)
    {
        // The server's local time zone goes to the executor for the file, and no ordering function
        // is supplied.
        return _reportExecutor.File(_dataService, queryOptions, new ReportRingGroupStatisticsDataReaderServiceParams()
        {
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            RingGroupDns = ringGroupDns
        }, TimeZoneInfo.Local);
    }
}
