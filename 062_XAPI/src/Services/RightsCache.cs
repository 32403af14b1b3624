/*
 * Converts role rights to and from XML and caches parsed rights by their exact XML text, so each
 * distinct tag is parsed only once. The constructor builds default tags for three role names using
 * the same writer settings.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;
using GenericUtilsNet;
using XAPI.Models;

namespace XAPI.Services;

public class RightsCache
{
    private static readonly XmlWriterSettings SerializeSettings = new()
    {
        OmitXmlDeclaration = true, //Paranoid about w3org doctype decl
        Indent = true
    };

    private static readonly XmlReaderSettings ParseSettings = new()
    {
        ValidationType = ValidationType.None
    };

    private readonly XmlSerializer _serializer = new(typeof(XRights));
    private readonly XRights _invalidRights = new() { Invalid = true };
    /// <summary>
    /// An empty namespace entry keeps the serializer from adding xmlns attributes to the root
    /// element.
    /// </summary>
    private readonly XmlSerializerNamespaces _namespaces = new(new[] { XmlQualifiedName.Empty });
    private readonly ConcurrentDictionary<string, XRights> _dict = new();

    public RightsCache()
    {
        DefaultSystemTag = Serialize(new XRights { RoleName = "system" });
        DefaultManagersTag = Serialize(new XRights { RoleName = "managers" });
        DefaultUsersTag = Serialize(new XRights { RoleName = "users" });
    }

    public XRights Deserialize(string role, string roleTag)
    {
        // An empty tag falls back to a bare element naming the role. For example, role "users"
        // gives <role name="users"></role>, which is cached under that text.
        return Deserialize(string.IsNullOrEmpty(roleTag) ? $"<role name=\"{role}\"></role>" : roleTag);
    }

    public XRights Deserialize(string roleTag)
    {
        // Failed or null parses are cached as the shared invalid marker, so a bad tag is never
        // parsed again. The with-expression returns a copy, so callers cannot change the cached
        // instance's own properties.
        return _dict.GetOrAdd(roleTag, roleRag =>
        {
            try
            {
                return Parse(roleRag) ?? _invalidRights;
            }
            catch
            {
                return _invalidRights;
            }
        }) with
        {
        };
    }

    public string Serialize(XRights rights)
    {
        using var stream = new StringWriter();
        using var writer = XmlWriter.Create(stream, SerializeSettings);
        _serializer.Serialize(writer, rights, _namespaces);
        return stream.ToString();
    }

    private XRights Parse(string _xmldoc)
    {
        using var stream = new StringReader(_xmldoc);
        using var writer = XmlReader.Create(stream, ParseSettings);
        return (XRights)_serializer.Deserialize(writer);
    }

    public string DefaultSystemTag { get; }

    public string DefaultManagersTag { get; }

    public string DefaultUsersTag { get; }
}
