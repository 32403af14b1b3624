/*
 * Turns reply text into a ResponseRepresentation tree in which each node sets one of Properties,
 * Value or Childs. ResponseParserFactory picks the parser from the request's ResponseType. JSON is
 * deserialized with Newtonsoft and walked recursively. XML is walked element by element, with
 * attributes and children becoming properties. Plain text wraps the whole body under a single
 * "value" key.
 */
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integration.Crm.Engine;

internal class JsonResponseParser : IResponseParser
{
    public ResponseRepresentation Parse(string responseText)
    {
        var json  = JsonConvert.DeserializeObject(responseText);
        return ParseInternal(json);
    }

    public static ResponseRepresentation ParseInternal(object? json)
    {
        // Thrown when the deserialized top-level result is null; nested JSON nulls are JValues and
        // become a Value of null.
        if (json == null)
        {
            throw new Exception("JSON response is null");
        }

        if (json is JArray array)
        {
            var list = new List<ResponseRepresentation>();
            foreach (var item in array)
            {
                list.Add(ParseInternal(item));
            }

            // A one-element array collapses to its element, so [{"a":1}] parses the same as
            // {"a":1}; an empty array stays an array with no children.
            if (list.Count == 1)
            {
                return list.First();
            }

            return ResponseRepresentation.AsArray(list);
        }

        if (json is JObject obj)
        {
            // JSON property lookups ignore case, unlike the XML parser's dictionary, which uses
            // the default case-sensitive comparer.
            var props = new Dictionary<string, ResponseRepresentation>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in obj.Properties())
            {
                props.Add(prop.Name, ParseInternal(prop.Value));
            }

            return ResponseRepresentation.AsProperties(props);
        }

        if (json is JValue value)
        {
            return ResponseRepresentation.AsValue(value.Value);
        }

        throw new Exception("Unknown JSON item type: " + json.GetType().Name);
    }
}

internal class PlainTextResponseParser : IResponseParser
{
    public ResponseRepresentation Parse(string responseText)
    {
        return ResponseRepresentation.AsProperties(new Dictionary<string, ResponseRepresentation>()
        {
            { "value", ResponseRepresentation.AsValue(responseText)}
        });
    }
}

internal class ResponseParserFactory
{
    public static IResponseParser GetParser(ScenarioRequest request)
    {
        IResponseParser parser = request.ResponseType switch
        {
            ResponseType.Json => new JsonResponseParser(),
            ResponseType.Xml => new XmlResponseParser(),
            ResponseType.PlainText => new PlainTextResponseParser(),
            _ => throw new ArgumentException($"Unknown auth type: {request.ResponseType}")
        };
        return parser;
    }
}

public class ResponseRepresentation
{
    public static ResponseRepresentation AsArray(List<ResponseRepresentation> childs)
    {
        return new ResponseRepresentation() { Childs = childs };
    }

    public static ResponseRepresentation AsProperties(Dictionary<string, ResponseRepresentation> properties)
    {
        return new ResponseRepresentation() { Properties = properties };
    }

    public static ResponseRepresentation AsValue(object value)
    {
        return new ResponseRepresentation() { Value = value };
    }
    public Dictionary<string, ResponseRepresentation>? Properties { get; private set; }
    public Object? Value { get; private set; }
    public List<ResponseRepresentation>? Childs { get; private set; }
}

internal class XmlResponseParser : IResponseParser
{
    public ResponseRepresentation Parse(string responseText)
    {
        var doc = XDocument.Parse(responseText);
        var root = doc.Root;
        if (root == null)
        {
            throw new Exception("Invalid XML");
        }
        return ParseNode(root);
    }

    private static ResponseRepresentation ParseNode(XElement node)
    {
        // A child element replaces an attribute with the same local name; Dictionary.Add throws if
        // two attributes share a local name after namespaces are dropped.
        var props = new Dictionary<string, ResponseRepresentation>();
        if (node.Attributes().Any())
        {
            foreach (var attr in node.Attributes())
            {
                props.Add(attr.Name.LocalName, ResponseRepresentation.AsValue(attr.Value));
            }
        }
        // Sibling elements are grouped by local name, so namespaces are ignored and repeated
        // siblings turn into an array while a lone child stays a single node.
        var groupedChilds = node.Elements().GroupBy(n => n.Name.LocalName);
        foreach (var group in groupedChilds)
        {
            var childName = group.Key;
            var childs = group.Select(ParseNode).ToList();
            if (childs.Count == 1)
            {
                props[childName] = childs[0];
            }
            else
            {
                props[childName] = ResponseRepresentation.AsArray(childs);
            }
        }

        
        if (props.Count > 0)
        {
            // Only the element's own text nodes are kept. For <a x="1">t</a> the result is {x:"1",
            // a:"t"}.
            var ownText = string.Concat(node.Nodes().OfType<XText>().Select(t => t.Value));
            if (!string.IsNullOrEmpty(ownText))
            {
                props.TryAdd(node.Name.LocalName, ResponseRepresentation.AsValue(ownText));
            }

            return ResponseRepresentation.AsProperties(props);
        }

        // An element with no attributes or children becomes a plain value; <a/> yields an empty
        // string.
        return ResponseRepresentation.AsValue(node.Value);
    }
}
