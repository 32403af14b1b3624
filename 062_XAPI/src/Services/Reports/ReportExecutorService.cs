/*
 * Runs report queries either as one OData page or as a streamed CSV download. Both paths apply the
 * report's visibility filter before the caller's OData options. The CSV path checks the time zone
 * id, then returns a FileCallbackResult whose callback runs as the response is written: it writes
 * the header, builds the query, applies optional extras, caps the row count and formats each row
 * in the client's time zone.
 */
using _BRIVOLIA.Reports.Services.Reports;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.EntityFrameworkCore;
using XAPI.Extensions;
using XAPI.Services.Reports;
using Microsoft.AspNetCore.Http;

namespace XAPI.Services.Reports
{
    public class ReportExecutorService<TData> : IReportExecutorService<TData>
    {
        private ReportOptions reportOptions;
        private IHttpContextAccessor httpContextAccessor;

        public ReportExecutorService(ReportOptions reportOptions, IHttpContextAccessor httpContextAccessor)
        {
            this.reportOptions = reportOptions;
            this.httpContextAccessor = httpContextAccessor;
        }

        public Task<PageResult<TData>> Paged<TParams>(IReport<TData, TParams> dataService, ODataQueryOptions<TData> queryOptions, TParams reportParams)
        {
            var httpContext = httpContextAccessor.HttpContext!;
            // ApplyTo returns an untyped query; OfType restores the element type for paging.
            return queryOptions.ApplyTo(dataService.ApplyVisibilityFilter(reportParams)).OfType<TData>().ToPageResultAsync(httpContext.Request, httpContext.RequestAborted);
        }

        public IActionResult File<TParams>(
            IReport<TData, TParams> dataService,
            ODataQueryOptions<TData> queryOptions,
            TParams reportParams,
            string clientTimeZone,
            Func<IQueryable<TData>, IQueryable<TData>>? extras = null)
        {
            // TZConvert accepts both IANA and Windows zone ids; an id it does not know returns 400
            // with this message key.
            if (!TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(clientTimeZone, out var timeZoneInfo)) {
                return new BadRequestODataResult("WARNINGS.XAPI.INVALID_TIMEZONE");
            }
            return File(dataService, queryOptions, reportParams, timeZoneInfo, extras);
        }

        public FileCallbackResult File<TParams>(
            IReport<TData, TParams> dataService,
            ODataQueryOptions<TData> queryOptions,
            TParams reportParams,
            TimeZoneInfo clientTimeZoneInfo,
            Func<IQueryable<TData>, IQueryable<TData>>? extras = null)
                        => new FileCallbackResult(async (outputStream, _) =>
                        {
                            // don't close the underlying stream
                            await using var writer = new StreamWriter(outputStream, leaveOpen: true);
                            // The header is written before any query runs, so an empty result
                            // still yields a file with its header line.
                            await writer.WriteLineAsync(dataService.CsvHeaderColumnNames);

                            var filteredData =
                                queryOptions.ApplyTo(dataService.ApplyVisibilityFilter(reportParams)).OfType<TData>();

                            if (extras != null)
                            {
                                // Extras run after the OData options, on the already-filtered
                                // query.
                                filteredData = extras(filteredData);
                            }

                            // The callback runs when the response is written, when HttpContext may
                            // be gone; without a context the stream cannot be cancelled.
                            var cancellationToken = httpContextAccessor.HttpContext?.RequestAborted ?? CancellationToken.None;

                            // Take is part of the query, so with a limit of 10000 at most 10000
                            // rows plus the header are sent.
                            await foreach (var row in filteredData
                                .Take(reportOptions.MaxReportRowsCount)
                                .AsAsyncEnumerable()
                                .WithCancellation(cancellationToken))
                            {
                                await writer.WriteLineAsync(dataService.GetCsvLine(row, clientTimeZoneInfo).AsMemory(), cancellationToken);
                            }
                        },
                            new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/csv"),
                            dataService.CsvFileName);
    }
}
