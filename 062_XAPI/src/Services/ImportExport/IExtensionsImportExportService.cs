/*
 * Writes extensions to a stream as CSV using a given column set, and parses a CSV stream into a
 * bulk update with an optional length limit, an import context, a result collector and parsing
 * options.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using System.IO;

namespace XAPI.Services.ImportExport
{
    public interface IExtensionsImportExportService
    {
        Task Export( IEnumerable<Extension> extensions, Stream outputStream, ICsvColumns columns );

        Task<IExtensionBulkUpdate> ParseCsvAsync( Stream csvStream, int? streamLimit, ExtensionsImportContext import, ImportResult result, ParsingOptions options );

    }
}
