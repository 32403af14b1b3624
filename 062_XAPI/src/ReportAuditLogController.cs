/*
 * Serves the audit log as a paged OData result or a CSV file through a shared report executor. It
 * sits behind the AuditLog policy instead of the X.Reports policy used by the other report
 * controllers. Neither action takes report parameters; both pass the fixed
 * ReportAuditLogDataReaderService.Default, so only the OData query options shape the result. The
 * download first records an ExportAuditLogFile action through the request audit service, then
 * builds the file using the client's time zone.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.Threading.Tasks;
using XAPI.Filters;

namespace XAPI
{
#pragma warning disable CS1591

    using XAPI.Services.Reports;

    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "AuditLog")]
    public class ReportAuditLogController : ODataController
    {
        /// <summary>
        /// Set from dependency injection in the constructor. The same type also provides the static
        /// Default params object that both actions pass.
        /// </summary>
        private ReportAuditLogDataReaderService _dataService = null;
        private IReportExecutorService<XAuditLog> _reportExecutor;

        public ReportAuditLogController(
            ReportAuditLogDataReaderService dataService,
            IReportExecutorService<XAuditLog> reportExecutor)
        {
            _dataService = dataService;
            _reportExecutor = reportExecutor;
        }

        /// <summary>
        /// Audit Log report in paged elements
        /// </summary>
        /// <response code="200">Response</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed.</response>
        /// <response code="400"> $skip=15000 parameter is not allowed, please use $skiptoken.
        /// </response>
        [HttpGet]
        [ProducesResponseType(typeof(PageResult<XAuditLog>), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XAuditLog>> GetAuditLogData(
            ODataQueryOptions<XAuditLog> queryOptions)
        {
            // Default is the only params value ever used here, so paged results vary only with
            // queryOptions.
            return _reportExecutor.Paged(
                _dataService, queryOptions, // data service and query parameters
                ReportAuditLogDataReaderService.Default );
        }

        /// <summary>
        /// Audit Log download in csv format. 
        /// </summary>
        /// <response code="200">Download file</response>
        /// <response code="429">Too many requests and concurrent requests. Try again when some requests have been completed or increase "maxApiConcurrentRequests" parameter in portconfig.xml.</response>
        [HttpGet, Produces("text/csv")]
        [ProducesResponseType(typeof(FileResult), 200)]
        [ProducesResponseType(typeof(void), 429)]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadAuditLog(
            [FromServices] _BRIVOLIA.AuditLog.IRequestAudit auditLog,
            [FromODataUri] string clientTimeZone,
            ODataQueryOptions<XAuditLog> queryOptions
        )
        {
            // The audit entry is written before the file is built, so an export that fails
            // afterwards is still recorded. The auditor arrives per request through FromServices
            // rather than through the constructor. Unlike the other downloads, this action has no
            // EnableQuery attribute and passes no ordering delegate.
            auditLog.AuditAction(AuditActionType.ExportAuditLogFile, AuditGenericType.RequestApi);

            return _reportExecutor.File(_dataService, queryOptions, ReportAuditLogDataReaderService.Default, clientTimeZone);
        }
    }
}
