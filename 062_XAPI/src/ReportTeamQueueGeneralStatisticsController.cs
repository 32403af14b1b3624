/*
 * Serves a team queue's general statistics for a time range, either as OData pages or as a
 * downloadable file. Both actions build the same parameter object from the URI values (queue
 * number string, start, end and wait interval). They pass it, with the OData query options and the
 * injected data reader, to the report executor, which does the reading and shaping. Both actions
 * share the "X.Reports" policy and the ConcurrencyRateLimiting filter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using ExtensionUtils.Tenants;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Reports.Models;
using XAPI.Services.Reports;
using XAPI.Filters;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportTeamQueueGeneralStatisticsController : ODataController
{
    private readonly ReportQueueTeamGeneralStatisticsDataReaderService _dataService;
    private readonly IReportExecutorService<XTeamQueueGeneralStatistics> _reportExecutor;

    public ReportTeamQueueGeneralStatisticsController(ReportQueueTeamGeneralStatisticsDataReaderService dataService, IReportExecutorService<XTeamQueueGeneralStatistics> reportExecutor)
    {
        _dataService = dataService;
        _reportExecutor = reportExecutor;
    }

    /// <summary>
    /// There is no EnableQuery here, so OData does not post-process the result. The query options
    /// go straight to the executor's Paged call, which produces the PageResult.
    /// </summary>
    [HttpGet]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public Task<PageResult<XTeamQueueGeneralStatistics>> GetTeamQueueGeneralStatisticsData(
        [FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt,
        [FromODataUri] DateTimeOffset endDt,
        [FromODataUri] string waitInterval,
        ODataQueryOptions<XTeamQueueGeneralStatistics> queryOptions)
        => _reportExecutor.Paged(_dataService, queryOptions, new ReportQueueTeamGeneralStatisticsDataReaderServiceParams
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            WaitInterval = waitInterval
        });

    /// <summary>
    /// EnableQuery allows only $filter, $orderby and $search on the download; OData validation
    /// rejects other options such as $top. AllowTokenInQuery lets the access token arrive as the
    /// access_token query parameter instead of a header. Times are passed with TimeZoneInfo.Local,
    /// the server's own zone, not a client-supplied one.
    /// </summary>
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [AllowTokenInQuery("access_token")]
    public IActionResult DownloadTeamQueueGeneralStatistics(
        [FromODataUri] string queueDnStr,
        [FromODataUri] DateTimeOffset startDt,
        [FromODataUri] DateTimeOffset endDt,
        [FromODataUri] string waitInterval,
        ODataQueryOptions<XTeamQueueGeneralStatistics> queryOptions)
        => _reportExecutor.File(_dataService, queryOptions, new ReportQueueTeamGeneralStatisticsDataReaderServiceParams
        {
            StartDt = startDt,
            EndDt = endDt,
            QueueDnStr = queueDnStr,
            WaitInterval = waitInterval
        }, TimeZoneInfo.Local);
}
