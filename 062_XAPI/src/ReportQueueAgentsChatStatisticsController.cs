/*
 * Serves chat statistics for queue agents as a paged GET and a file download, both delegating to
 * the shared report executor with the same data reader service. Besides the X.Reports policy, both
 * actions pass through the ChatLogAllowed filter declared on the class. Each action copies the
 * queue string, the start and end times and the integer participant type into a new parameter
 * object.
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
    [Authorize(Policy = "X.Reports"), TypeFilter(typeof(Filters.ChatLogAllowedAttribute))]
    public class ReportQueueAgentsChatStatisticsController : ODataController
    {
        private readonly ReportQueueAgentsChatStatisticsDataReaderService _dataService;
        private readonly IReportExecutorService<XQueueAgentsChatStatistics> _reportExecutor;

        public ReportQueueAgentsChatStatisticsController(
            ReportQueueAgentsChatStatisticsDataReaderService dataService, 
            IReportExecutorService<XQueueAgentsChatStatistics> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))] 
        public Task<PageResult<XQueueAgentsChatStatistics>> GetQueueAgentsChatStatisticsData([FromODataUri] string queueDnStr, DateTime startDt, DateTime endDt, int participantType, ODataQueryOptions<XQueueAgentsChatStatistics> queryOptions)
        {
            // This action binds startDt and endDt as DateTime, while the download binds them as
            // DateTimeOffset; both end up in the same StartDt and EndDt properties.
            return _reportExecutor.Paged<ReportQueueAgentsChatStatisticsDataReaderServiceParams>(_dataService, queryOptions, new ReportQueueAgentsChatStatisticsDataReaderServiceParams()
            {
                StartDt = startDt,
                EndDt = endDt,
                QueueDnStr = queueDnStr,
                ParticipantType = participantType
            });
        }

        [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Count)] 
        [HttpGet]
        [TypeFilter(typeof(Filters.ConcurrencyRateLimiting))]
        [Filters.AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadQueueAgentsChatStatistics(
            [FromODataUri] string queueDnStr, 
            [FromODataUri] DateTimeOffset startDt, 
            [FromODataUri] DateTimeOffset endDt, int participantType, ODataQueryOptions<XQueueAgentsChatStatistics> queryOptions)
        {
            // The local time zone and a null ordering delegate are passed, as in the ring group
            // download.
            return _reportExecutor.File(_dataService, queryOptions, new ReportQueueAgentsChatStatisticsDataReaderServiceParams()
            {
                StartDt = startDt,
                EndDt = endDt,
                QueueDnStr = queueDnStr,
                ParticipantType = participantType
            }, TimeZoneInfo.Local, null);
        }
    }
}
