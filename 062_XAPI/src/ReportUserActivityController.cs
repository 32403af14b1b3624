/*
 * Serves user activity chart points from the database function cl_user_activity, either as an
 * OData-queryable result or as a CSV download. Both actions first resolve the client's time zone
 * id, then call ApplyVisibilityFilter. That method checks the wait interval and the requested
 * queue numbers, then builds a parameterized query ordered by x_value. A failed check comes back
 * as a 400 status together with an empty query, and the action returns only that status. The
 * download applies the OData options itself, caps the row count, and writes "X, Y1, Y2" lines into
 * memory before returning them as a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using XAPI.Models;
using XAPI.Extensions;
using XAPI.Filters;
using _BRIVOLIA.Reports.Extensions;
using System.Net;
using _BRIVOLIA.Reports.Services.DB;
using _BRIVOLIA.Reports.Models;
using ExtensionUtils;
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.VisualBasic;
using XAPI.Services.Reports;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ReportUserActivityController : ODataController
{
    private readonly AppDbContext _dbContext;
    private readonly ITenant _tenant;

    public ReportUserActivityController(
        AppDbContext DbContext,
        ITenant Tenant)
    {
        _dbContext = DbContext;
        _tenant = Tenant;
    }

    /// <summary>
    /// Returns a status and a query, and the query is meant to be used only when the status is OK.
    /// The queue check splits queueDnStr on spaces: "800 801" passes only if both 800 and 801 are
    /// numbers of Queue-type report peers of the tenant. An empty or blank string yields no words,
    /// and All over no words is true, so it passes.
    /// </summary>
    private (HttpStatusCode, IQueryable<XTimeReportData>) ApplyVisibilityFilter(
        DateTimeOffset chartDate,
        string chartBy,
        bool includeInternalCalls,
        bool includeQueueCalls,
        string queueDnStr,
        TimeSpan tzOffset,
        string waitInterval)
    {
        // The wait interval must parse as a TimeSpan, for example "00:00:20" becomes 20 seconds;
        // any other text ends the request with 400.
        if (!TimeSpan.TryParse(waitInterval, out var nWaitInterval))
        {
            return (HttpStatusCode.BadRequest, new List<XTimeReportData>().AsQueryable());
        }

        var queueWords = queueDnStr
            .Trim()
            .Split(" ", StringSplitOptions.RemoveEmptyEntries);

        var availableQueuesDNs = _tenant.GetReportPeers()
            .Where(p => p.TypeOfPeer() == XAPI.Models.XPeerType.Queue)
            .Select(q => q.Number);

        if (!queueWords.All(dn => availableQueuesDNs.Contains(dn)))
        {
            return (HttpStatusCode.BadRequest, new List<XTimeReportData>().AsQueryable());
        }

        // With FromSqlInterpolated, each interpolated value becomes a database parameter rather
        // than pasted text. The untrimmed queueDnStr is sent, not the split words. The sixth
        // argument is a fixed empty string literal.
        FormattableString query = $@"
                SELECT *
                FROM cl_user_activity(
                    {chartDate},
                    {chartBy},
                    {includeInternalCalls},
                    {includeQueueCalls},
                    {queueDnStr},
                    '',
                    {tzOffset},
                    {nWaitInterval}
                ) AS t
                ORDER BY t.x_value";

        // The query is deferred, so it does not run here but when the caller or OData enumerates
        // it.
        return (HttpStatusCode.OK, _dbContext.TimeReportData.FromSqlInterpolated(query));
    }

    [HttpGet]
    [EnableQuery]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public IActionResult GetUserActivityData(
        [FromODataUri] DateTimeOffset chartDate,
        [FromODataUri] string chartBy,
        [FromODataUri] bool includeInternalCalls,
        [FromODataUri] bool includeQueueCalls,
        [FromODataUri] string queueDnStr,
        [FromODataUri] string clientTimeZone,
        [FromODataUri] string waitInterval)
    {
        // TimeZoneConverter accepts both Windows and IANA zone ids. Only the zone's UTC offset at
        // the chart date is passed to the query.
        if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }

        var (status, query) = ApplyVisibilityFilter(chartDate, chartBy, includeInternalCalls, includeQueueCalls, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);

        if (status != HttpStatusCode.OK)
        {
            return StatusCode((int)status);
        }

        // EnableQuery applies the client's OData options on top of the function result when the
        // response is serialized.
        return Ok(query);
    }

    [HttpGet]
    [EnableQuery]
    public async Task<IActionResult> DownloadUserActivityReport(
        [FromODataUri] DateTimeOffset chartDate,
        [FromODataUri] string chartBy,
        [FromODataUri] bool includeInternalCalls,
        [FromODataUri] bool includeQueueCalls,
        [FromODataUri] string queueDnStr,
        [FromODataUri] string clientTimeZone,
        [FromODataUri] string waitInterval,
        [FromServices] ReportOptions reportOptions,
        ODataQueryOptions<XTimeReportData> queryOptions,
        CancellationToken cancellationToken)
    {
        if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var tz))
        {
            return BadRequest("WARNINGS.XAPI.INVALID_TIMEZONE");
        }

        var (status, query) = ApplyVisibilityFilter(chartDate, chartBy, includeInternalCalls, includeQueueCalls, queueDnStr, tz.GetUtcOffset(chartDate), waitInterval);

        if (status != HttpStatusCode.OK)
        {
            return StatusCode((int)status);
        }

        // ApplyTo returns a non-generic IQueryable, so OfType restores the element type. Take caps
        // the file at MaxReportRowsCount rows, and rows are then streamed asynchronously with
        // cancellation.
        var applyedQueryOptions = queryOptions
            .ApplyTo(query)
            .OfType<XTimeReportData>()
            .Take(reportOptions.MaxReportRowsCount) // Download report only one page
            .AsAsyncEnumerable()
            .WithCancellation(cancellationToken);

        // The writer is not disposed, because disposing a StreamWriter closes its stream before
        // File could read it.
        var stream = new MemoryStream();
        StreamWriter writer = new StreamWriter(stream);

        // Report Header
        await writer.WriteLineAsync($"X, Y1, Y2");

        await foreach (XTimeReportData item in applyedQueryOptions)
        {
            // For each row, X is converted to the client zone and formatted with
            // ReportDateTimeFormat, or left empty when null. A null Y becomes 0. Invariant culture
            // keeps the decimal point as '.', for example Y2 3.5 writes "3.5". Each field is
            // CSV-escaped.
            var data = String.Join(",",
                new string[]
                {
                    item.XValue.HasValue ? XAPI.Extensions.DateTimeExtensions.ToClientTime(item.XValue.Value, tz).ToString(reportOptions.ReportDateTimeFormat) : "",
                    item.YValue1.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                    item.YValue2.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                }.Select(item => item.EscapeForCSV())
            );
            await writer.WriteLineAsync(new StringBuilder(data), cancellationToken);
        }

        // The flush pushes buffered text into the MemoryStream; without it the file could be
        // truncated.
        await writer.FlushAsync(cancellationToken);

        // The stream is rewound so File reads from the first byte.
        stream.Position = 0;
        return File(stream, "application/octet-stream", "user_activity.csv");
    }
}
