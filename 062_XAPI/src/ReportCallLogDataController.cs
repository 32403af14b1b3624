/*
 * Exposes call history as paged OData results and as an audited file download, and also returns
 * voice quality figures for a single call. The two history endpoints build the same parameter
 * object from the query string and hand it, together with the OData options, to the shared report
 * executor, which runs the reader service. The download differs only in two ways: it records an
 * audit entry first, and it passes the client time zone. The quality endpoint fetches the
 * monitor's reports for a call, picks the one whose two parties match the requested numbers in
 * either direction, and copies it into the API model.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services.Reports;

namespace XAPI
{
    /// <summary>
    /// this controller retrieves call hitory data
    /// </summary> 
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.Reports")]
    public class ReportCallLogDataController : ODataController
    {
        /// <summary>
        /// The reader service and the executor work as a pair: each endpoint passes the service
        /// into the executor instead of calling the service directly.
        /// </summary>
        private ReportCallLogDataReaderService _reportService;
        private IReportExecutorService<XCallLogData> _reportExecutor;
        /// <summary>
        /// Source of per-call quality reports, used only by GetCallQualityReport.
        /// </summary>
        private readonly ICallMonitor QualityMonitor;
        public ReportCallLogDataController(ICallMonitor monitor, ReportCallLogDataReaderService dataService, IReportExecutorService<XCallLogData> reportExecutor)
        {
            this._reportService = dataService;
            this._reportExecutor = reportExecutor;
            this.QualityMonitor = monitor;
        }

        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        public Task<PageResult<XCallLogData>> GetCallLogData([FromODataUri] DateTimeOffset periodFrom,
                                                    [FromODataUri] DateTimeOffset periodTo,
                                                    int sourceType,
                                                    [FromODataUri] string sourceFilter,
                                                    int destinationType,
                                                    [FromODataUri] string destinationFilter,
                                                    int callsType,
                                                    int callTimeFilterType,
                                                    [FromODataUri] string callTimeFilterFrom,
                                                    [FromODataUri] string callTimeFilterTo,
                                                    bool hidePcalls,
                                                    ODataQueryOptions<XCallLogData> queryOptions)
        {
            // Paging, counting and the OData options are all left to the executor. The controller
            // adds no filtering of its own and passes the type and filter integers through
            // unchanged.
            return this._reportExecutor.Paged(
                                    this._reportService,
                                    queryOptions,
                                    new ReportCallLogDataReaderServiceParams
                                    {
                                        PeriodFrom = periodFrom,
                                        PeriodTo = periodTo,
                                        SourceType = sourceType,
                                        SourceFilter = sourceFilter,
                                        DestinationType = destinationType,
                                        DestinationFilter = destinationFilter,
                                        CallsType = callsType,
                                        CallTimeFilterType = callTimeFilterType,
                                        CallTimeFilterFrom = callTimeFilterFrom,
                                        CallTimeFilterTo = callTimeFilterTo,
                                        HidePcalls = hidePcalls
                                    });
        }

        /// <summary>
        /// EnsureStableOrdering is off, so OData appends no key ordering to the export, and rows
        /// follow the requested $orderby or the reader's own order.
        /// </summary>
        [EnableQuery(EnsureStableOrdering = false)]
        [HttpGet]
        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [AllowTokenInQueryAttribute("access_token")]
        public IActionResult DownloadCallLog([FromServices] IRequestAudit audit, [FromODataUri] DateTimeOffset periodFrom,
                                                        [FromODataUri] DateTimeOffset periodTo,
                                                        int sourceType,
                                                        [FromODataUri] string sourceFilter,
                                                        int destinationType,
                                                        [FromODataUri] string destinationFilter,
                                                        int callsType,
                                                        int callTimeFilterType,
                                                        [FromODataUri] string callTimeFilterFrom,
                                                        [FromODataUri] string callTimeFilterTo,
                                                        bool hidePcalls,
                                                        [FromODataUri] string clientTimeZone,
                                                        ODataQueryOptions<XCallLogData> queryOptions)
        {
            // The audit entry is written before the export is built, so it is recorded even if
            // producing the file fails afterwards.
            audit.AuditAction(AuditActionType.Download, AuditGenericType.AuditCallLog);
            // Builds the same parameter object as GetCallLogData, so both endpoints must be
            // changed together. The clientTimeZone text is handed to the executor as it arrived.
            return this._reportExecutor.File(
                                        this._reportService,
                                        queryOptions,
                                        new ReportCallLogDataReaderServiceParams
                                        {
                                            PeriodFrom = periodFrom,
                                            PeriodTo = periodTo,
                                            SourceType = sourceType,
                                            SourceFilter = sourceFilter,
                                            DestinationType = destinationType,
                                            DestinationFilter = destinationFilter,
                                            CallsType = callsType,
                                            CallTimeFilterType = callTimeFilterType,
                                            CallTimeFilterFrom = callTimeFilterFrom,
                                            CallTimeFilterTo = callTimeFilterTo,
                                            HidePcalls = hidePcalls
                                        },
                                        clientTimeZone);
        }

        [HttpGet]
        [Authorize(Policy = "X.Reports")]
        public async Task<XQualityReport> GetCallQualityReport([FromODataUri][Required] int call_id, [FromODataUri][Required] string srcNumber, [FromODataUri][Required] string dstNumber, [FromODataUri] string srcCallerId, [FromODataUri] string dstCallerId)
        {
            // call_id selects the monitor's reports for one call, and the result can hold several
            // party pairs. A null or empty array ends the method with a null result.
            var report = await QualityMonitor.GetReportAsync(call_id);
            if (report == null || report.Length == 0)
            {
                // In ASP.NET Core, an action that returns null produces an empty 204 response by
                // default.
                return null;
            }
            // Because && binds tighter than ||, this reads as (source is Party1 and destination is
            // Party2) or (source is Party2 and destination is Party1), with each side matched on
            // its number or its caller ID. For srcNumber "100" and dstNumber "200", a pair with
            // Party1 200 and Party2 100 matches through the second half, and the first matching
            // pair wins.
            var qualityReport = report.FirstOrDefault(x => (x.Party1.Number == srcNumber || x.Party1.Number == srcCallerId) && (x.Party2.Number == dstNumber || x.Party2.Number == dstCallerId)
                                                        || (x.Party2.Number == srcNumber || x.Party2.Number == srcCallerId) && (x.Party1.Number == dstNumber || x.Party1.Number == dstCallerId));
            if (qualityReport == null)
            {
                return null;
            }
            var party1 = qualityReport.Party1;
            var party2 = qualityReport.Party2;

            // Enums are cast to int. Number takes the party's FullName, and AddressStr and
            // TunAddressStr become LocalAddress and GlobalAddress. A null Duration counts as zero
            // and fractions are cut off, so 65.9 s gives 65, while Burst stays null when it is
            // absent. Party1 and Party2 are mapped field for field in the same way, so any change
            // must be made to both blocks.
            var result = new XQualityReport
            {
                Summary = (int)qualityReport.Summary,
                OverallScore = (int)qualityReport.OverallScore,
                MOS = qualityReport.MOS,
                Transcoding = qualityReport.Transcoding,
                Party1 = new XQualityParty
                {
                    Inbound = party1.Inbound,
                    Number = party1.FullName,
                    Duration = (int)(party1.Duration ?? TimeSpan.Zero).TotalSeconds,
                    Codec = party1.Codec,
                    UserAgent = party1.UserAgent,
                    RTT = party1.RTT,
                    LocalAddress = party1.AddressStr,
                    GlobalAddress = party1.TunAddressStr,
                    MOSFromPBX = party1.MOSFromPBX,
                    MOSToPBX = party1.MOSToPBX,
                    RxPackets = party1.RxPackets,
                    RxLost = party1.RxLost,
                    RxJitter = party1.RxJitter,
                    TxPackets = party1.TxPackets,
                    TxLost = party1.TxLost,
                    TxJitter = party1.TxJitter,
                    TxBursts = party1.TxBursts,
                    Burst = party1.Burst.HasValue ? (int?)party1.Burst.Value : null,
                },
                Party2 = new XQualityParty
                {
                    Inbound = party2.Inbound,
                    Number = party2.FullName,
                    Duration = (int)(party2.Duration ?? TimeSpan.Zero).TotalSeconds,
                    Codec = party2.Codec,
                    UserAgent = party2.UserAgent,
                    RTT = party2.RTT,
                    LocalAddress = party2.AddressStr,
                    GlobalAddress = party2.TunAddressStr,
                    MOSFromPBX = party2.MOSFromPBX,
                    MOSToPBX = party2.MOSToPBX,
                    RxPackets = party2.RxPackets,
                    RxLost = party2.RxLost,
                    RxJitter = party2.RxJitter,
                    TxPackets = party2.TxPackets,
                    TxLost = party2.TxLost,
                    TxJitter = party2.TxJitter,
                    TxBursts = party2.TxBursts,
                    Burst = party2.Burst.HasValue ? (int?)party2.Burst.Value : null,
                }
            };

            // The parties keep the monitor's order, not the request's order, so Party1 may be the
            // requested destination.
            return result;
        }
    }
}
