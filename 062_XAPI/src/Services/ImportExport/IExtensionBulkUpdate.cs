/*
 * Collected result of parsing an extension import. LoadFrom takes routes keyed by string, each
 * pairing an external line with an extension; Save takes an ImportResult and returns a bool.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace XAPI.Services.ImportExport
{
    public interface IExtensionBulkUpdate
    {
        List<Extension> Extensions { get; set; }

        List<string> NewRouterSbcs { get; set; }

        void LoadFrom(Dictionary<string, System.Tuple<ExternalLine, Extension>> routes);
        bool Save(ImportResult res);

        bool HasUpdates { get; }
        int UpdatesCount { get; }
    }
}
