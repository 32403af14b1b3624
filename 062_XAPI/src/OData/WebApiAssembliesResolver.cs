/*
 * Gives the OData model builder the distinct assemblies of all MVC application parts. They are
 * read once at construction, so parts added later are not seen.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.OData.ModelBuilder;

namespace XAPI.OData;

public class WebApiAssembliesResolver : IAssemblyResolver
{
    public WebApiAssembliesResolver(ApplicationPartManager applicationPartManager)
    {
        var partsFeature = applicationPartManager.ApplicationParts;
        // OfType skips application parts that are not assembly parts.
        Assemblies = partsFeature.OfType<AssemblyPart>()
            .Select(p => p.Assembly)
            .Distinct()
            .ToList();
    }

    public IEnumerable<Assembly> Assemblies { get; }
}
