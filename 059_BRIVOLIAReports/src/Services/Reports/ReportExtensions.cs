/*
 * The CSV writer every report reader hands its parameters to: the header line, then one line per
 * row of the report's visible rows (in the order given, or the reader's own order), at most
 * ReportOptions.MaxReportRowsCount lines; Truncated tells that more rows were there.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.Reports;

public static class ReportExtensions
{
    public static Task<(MemoryStream Stream, bool Truncated)> GetReport<Data, Params>(this IReport<Data, Params> report, Params reportParams,
        TimeZoneInfo clientTimeZoneInfo, ReportOptions options, CancellationToken cancellationToken) =>
        report.GetReport(reportParams, clientTimeZoneInfo, options, null, cancellationToken);

    public static async Task<(MemoryStream Stream, bool Truncated)> GetReport<Data, Params>(this IReport<Data, Params> report, Params reportParams,
        TimeZoneInfo clientTimeZoneInfo, ReportOptions options, Func<IQueryable<Data>, IQueryable<Data>>? ordering = null,
        CancellationToken cancellationToken = default)
    {
        var query = report.ApplyVisibilityFilter(reportParams);
        if (ordering != null)
            query = ordering(query);
        // one row more than the limit tells whether the report was cut
        query = query.Take(options.MaxReportRowsCount + 1);

        var stream = new MemoryStream();
        var truncated = false;
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true))
        {
            await writer.WriteLineAsync(report.CsvHeaderColumnNames);
            var count = 0;
            var rows = query is IAsyncEnumerable<Data> ? query.AsAsyncEnumerable() : ToAsync(query);
            await foreach (var row in rows.WithCancellation(cancellationToken))
            {
                if (++count > options.MaxReportRowsCount)
                {
                    truncated = true;
                    break;
                }
                await writer.WriteLineAsync(report.GetCsvLine(row, clientTimeZoneInfo));
            }
        }
        stream.Position = 0;
        return (stream, truncated);
    }

    private static async IAsyncEnumerable<Data> ToAsync<Data>(IEnumerable<Data> rows)
    {
        foreach (var row in rows)
            yield return row;
        await Task.CompletedTask;
    }
}
