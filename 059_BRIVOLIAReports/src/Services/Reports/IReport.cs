/*
 * Generic report contract: ApplyVisibilityFilter returns a deferred IQueryable of Data rows, the
 * same row type GetCsvLine formats.
 */
using System;
using System.Linq;

namespace _BRIVOLIA.Reports.Services.Reports
{
    public interface IReport<Data, Params>
    {
        string CsvFileName { get; }
        string CsvHeaderColumnNames { get; }

        IQueryable<Data> ApplyVisibilityFilter(Params p);

        string GetCsvLine(Data row, TimeZoneInfo clientTimeZoneInfo);
    }
}
