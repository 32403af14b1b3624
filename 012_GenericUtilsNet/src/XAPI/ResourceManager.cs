/*
 * Opens an embedded resource from T's assembly named "<T's namespace>.Resources.<fileName>", e.g.
 * "XAPI.Resources.a.json" for a T in XAPI.
 */
using System.IO;
using System.Reflection;

namespace XAPI;

public static class ResourceManager<T>
{

    private static readonly string _resourcesDir = "Resources";
    /// <summary>
    /// Static fields are computed once per closed generic type.
    /// </summary>
    private static readonly Assembly _assembly = typeof(T).GetTypeInfo().Assembly;
    private static readonly string _rootNamespace = typeof(T).GetTypeInfo().Namespace;

    public static Stream GetManifestResourceStream(string fileName)
    {
        var type = $"{_rootNamespace}.{_resourcesDir}.{fileName}";
        return _assembly.GetManifestResourceStream(type);
    }
}
