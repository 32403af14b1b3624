// Stand-in for the OData-to-OpenAPI converter library: the settings of a conversion.
using Microsoft.OpenApi.OData.Edm;

namespace Microsoft.OpenApi.OData;

public class OpenApiConvertSettings
{
    /// <summary>The address the paths are under; the document's server.</summary>
    public Uri ServiceRoot { get; set; } = new("http://localhost");

    /// <summary>Gives the paths; none, no paths.</summary>
    public IODataPathProvider PathProvider { get; set; }

    /// <summary>The document's version (info.version).</summary>
    public string SemVerVersion { get; set; } = "1.0.0";
}
