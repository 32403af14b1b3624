/*
 * Streams call history as a CSV download. The request's OData filter, order and search options are
 * applied to the reader service's query. Rows are then read as an async stream and written one
 * line at a time inside a file callback, so the export is never held whole in memory. Dates and
 * talk times use the report format settings, and every field goes through the CSV escaper.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Reports;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Wizards;

namespace XAPI;

[Authorize(Policy = "X.Reports")]
[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
public class CallHistoryViewController : DbDataController<XCallHistoryView>
{
    [HttpGet]
    [EnableQuery(
        EnsureStableOrdering = false,
        AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [AllowTokenInQuery("access_token")]
    public IActionResult DownloadCallHistory(
          [FromServices] IDbReaderServce<XCallHistoryView> service
        , [FromServices] ReportOptions reportHelperService
        , ODataQueryOptions<XCallHistoryView> queryOptions
        , CancellationToken cancellationToken)
    {
        return new FileCallbackResult(async (Stream outputStream, ActionContext context) =>
        {
            // leaveOpen leaves the response stream to the file result; disposing the writer only
            // flushes it.
            await using var writer = new StreamWriter(outputStream, leaveOpen: true);
            await writer.WriteLineAsync("Date and time,From,To,TalkTime");

            // OfType restores the element type after ApplyTo. Rows come newest segment first and
            // stop at MaxReportRowsCount, and the cancellation token is checked between rows.
            await foreach (var row in queryOptions.ApplyTo(service.Request(), new ODataQuerySettings { EnsureStableOrdering = false, TimeZone = TimeZoneInfo.Utc })
                .OfType<XCallHistoryView>()
                .OrderByDescending(t => t.SegmentId)
                .Take(reportHelperService.MaxReportRowsCount)
                .AsAsyncEnumerable()
                .WithCancellation(cancellationToken))
            {
                // A missing display name becomes an empty field, so every line keeps the four
                // columns of the header.
                var csvRow = string.Join(",",
                    new[] {
                        row.SegmentStartTime.ToString(reportHelperService.ReportDateTimeFormat),
                        row.SrcExtendedDisplayName ?? "",
                        row.DstExtendedDisplayName ?? "",
                        row.CallTime.ToString(reportHelperService.ReportTimeSpanFormat)
                    }.Select(item => CountryExitCodeConverter.EscapeForCSV(item)));
                await writer.WriteLineAsync(csvRow.AsMemory(), cancellationToken);
            }
        }, new("text/csv"), "call_history.csv");
    }
}
