/*
 * Supplies the list of CSV columns that is passed to extension export.
 */
using System.Collections.Generic;

namespace XAPI.Services.ImportExport
{
    public interface ICsvColumns
    {
        List<CsvColumn> Columns { get; }
    }
}
