/*
 * Gives OpenAPI generation a fixed list of OData paths that is filled through Add. GetPaths
 * ignores the model and settings and returns that list, and every EDM element passes CanFilter.
 */
using Microsoft.OData.Edm;
using Microsoft.OpenApi.OData.Edm;

namespace XAPI.OpenApi;
class ODataOpenApiPathProvider : IODataPathProvider
{
    private readonly List<ODataPath> _paths = new List<ODataPath>();

    public bool CanFilter(IEdmElement element)
    {
        return true;
    }

    public IEnumerable<ODataPath> GetPaths(IEdmModel model, Microsoft.OpenApi.OData.OpenApiConvertSettings settings)
    {
        return _paths;
    }

    public void Add(ODataPath path)
    {
        _paths.Add(path);
    }
}
