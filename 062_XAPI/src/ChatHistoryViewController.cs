/*
 * Streams the chat history view as a downloadable CSV file with one line per chat entry, shown
 * newest first. The time zone is checked before any output, so a bad zone returns 400 instead of a
 * partial file. The write callback applies the client's OData query to the view, caps the row
 * count, writes each row with its send time converted to the client's zone, and records an export
 * audit entry once every row has been written.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using TimeZoneConverter;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

using ExtensionUtils;

using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;

using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Wizards;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
[TypeFilter(typeof(ChatLogAllowedAttribute))]
public class ChatHistoryViewController : DbDataController<XChatHistoryView>
{
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.All)]
    [HttpGet]
    [AllowTokenInQuery("access_token")]
    public IActionResult DownloadChatHistory([FromServices] IRequestAudit audit,
        [FromServices] IDbReaderServce<XChatHistoryView> service,
        [FromServices] ReportOptions reportHelperService,
        [FromODataUri] string clientTimeZone,
        ODataQueryOptions<XChatHistoryView> queryOptions,
        CancellationToken cancellationToken)
    {
        // TZConvert accepts both Windows and IANA zone IDs.
        if (!TZConvert.TryGetTimeZoneInfo(clientTimeZone, out TimeZoneInfo tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }

        // The callback runs later, while the response body is written, after this action has
        // returned.
        return new FileCallbackResult(async (outputStream, _) =>
            {
                // leaveOpen keeps the response stream open when the writer is disposed, because
                // the file result owns that stream.
                await using (var writer = new StreamWriter(outputStream, leaveOpen: true))
                {
                    await writer.WriteLineAsync("Date and time,From,Email,To,Type");

                    // A UTC query time zone makes date literals in the client's $filter compare as
                    // UTC against TimeSent.
                    var query = queryOptions.ApplyTo(service.Request(),
                        new ODataQuerySettings { EnsureStableOrdering = false, TimeZone = TimeZoneInfo.Utc }).OfType<XChatHistoryView>();
                    // This descending TimeSent sort is added after the client's query, so it
                    // becomes the primary order, and MaxReportRowsCount caps how many rows are
                    // written.
                    await foreach (var call in query
                        .OrderByDescending(t => t.TimeSent)
                        .Take(reportHelperService.MaxReportRowsCount)
                        .AsAsyncEnumerable()
                        .WithCancellation(cancellationToken))
                    {
                        // Null text columns become empty strings, and every column is escaped so
                        // embedded commas stay inside their own cell.
                        var item = string.Join(",", new[]
                        {
                            call.TimeSent.UtcDateTime.ToClientTime(tz).ToString(ReportDateTimeFormat),
                            (call.FromName ?? ""),
                            (call.ParticipantEmail ?? ""),
                            (call.ChatName ?? ""),
                            (call.Source ?? "")
                        }.Select(item => CountryExitCodeConverter.EscapeForCSV(item)));
                        await writer.WriteLineAsync(item.AsMemory(), cancellationToken);
                    }

                    // Reached only when the loop finishes; a cancelled request throws before this,
                    // so no export entry is recorded.
                    audit.AuditAction(AuditActionType.Export, AuditGenericType.ChatHistoryReport);
                }
            },
            new MediaTypeHeaderValue("text/csv"),
            "chat_history.csv");
    }
}
