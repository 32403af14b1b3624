/*
 * Streams chat messages as a downloadable CSV file with one line per message, newest first and
 * capped at the configured maximum row count. The client's time zone is validated before anything
 * is written. The client's filter, ordering and search are applied to the message view, and each
 * message's send time is shown in the client's zone. Message text is flattened onto a single line
 * so each record fills exactly one CSV row.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using ExtensionUtils;

using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;

using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Wizards;

using TimeZoneConverter;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;


namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
[TypeFilter(typeof(ChatLogAllowedAttribute))]
public partial class ChatMessagesHistoryViewController : DbDataController<XChatMessagesHistoryView>
{
    /// <summary>
    /// Unlike the chat history export, only $filter, $orderby and $search are accepted here.
    /// </summary>
    [EnableQuery(EnsureStableOrdering = false, AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Search)]
    [HttpGet]
    [AllowTokenInQuery("access_token")]
    public IActionResult DownloadChatMessagesHistory([FromServices] IDbReaderServce<XChatMessagesHistoryView> service,
        [FromServices] ReportOptions reportHelperService,
        [FromODataUri] string clientTimeZone,
        ODataQueryOptions<XChatMessagesHistoryView> queryOptions,
        CancellationToken cancellationToken)
    {
        // Checked up front because once the file callback starts writing, the response status can
        // no longer change to 400.
        if (!TZConvert.TryGetTimeZoneInfo(clientTimeZone, out TimeZoneInfo tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }

        return new FileCallbackResult(async (outputStream, _) =>
            {
                await using (var writer = new StreamWriter(outputStream, leaveOpen: true))
                {
                    // The header columns must stay in the same order as the array built for each
                    // row below.
                    await writer.WriteLineAsync("Chat ID,Message ID,Date and time,From,Email,To,Message");

                    var query = queryOptions.ApplyTo(service.Request(), 
                        new ODataQuerySettings { EnsureStableOrdering = false, TimeZone = TimeZoneInfo.Utc }).OfType<XChatMessagesHistoryView>();
                    // The descending TimeSent sort is added on top of the client's query and
                    // becomes the primary order; Take limits the output to MaxReportRowsCount
                    // rows.
                    await foreach (var call in query
                        .OrderByDescending(t => t.TimeSent)
                        .Take(reportHelperService.MaxReportRowsCount)
                        .AsAsyncEnumerable()
                        .WithCancellation(cancellationToken))
                    {
                        // Names, email and recipients are trimmed, with null treated as empty. In
                        // the message, each \r or \n becomes a space, so "Hi\r\nthere" becomes "Hi
                        // there" with two spaces. Every column is then escaped for CSV.
                        var item = string.Join(",", new[]
                        {
                            call.ConversationId.ToString(),
                            call.MessageId.ToString(),
                            (call.TimeSent.UtcDateTime.ToClientTime(tz).ToString(ReportDateTimeFormat)),
                            ((call.SenderParticipantName ?? "").Trim()),
                            ((call.SenderParticipantEmail ?? "").Trim()),
                            ((call.Recipients ?? "").Trim()),
                            LineEndRegex().Replace((call.Message ?? "").Trim(), " ").Trim()
                        }.Select(item => CountryExitCodeConverter.EscapeForCSV(item)));
                        await writer.WriteLineAsync(item.AsMemory(), cancellationToken);
                    }
                }
            },
            new MediaTypeHeaderValue("text/csv"),
            "chat_messages_history.csv");
    }

    /// <summary>
    /// Matches one carriage return or one line feed at a time, so a CRLF pair produces two
    /// replacements.
    /// </summary>
    [GeneratedRegex("\n|\r")]
    private static partial Regex LineEndRegex();
}
