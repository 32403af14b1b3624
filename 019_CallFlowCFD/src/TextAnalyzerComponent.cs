/*
 * Copies values out of JSON or XML text into flow variables. Each mapping pairs a path with a
 * variable name. Paths are JSONPath strings for the JSON parser and XPath strings for the XML
 * parser. On start, the text handler refreshes Text. The step is skipped when there are no
 * mappings or the text is blank. TextType picks the parser, and Detect tries a JSON parse and
 * falls back to XML. Paths that match nothing leave their variable untouched, while a mapping to
 * an unknown variable name throws.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace CallFlow.CFD;

public class TextAnalyzerComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// The key is the path and the value is the target variable name. The private setter means
    /// callers fill this dictionary rather than replace it.
    /// </summary>
    public Dictionary<string, string> Mappings { get; private set; } = new Dictionary<string, string>();

    public enum TextTypes
    {
        JSON,
        XML,
        /// <summary>
        /// Detect is resolved at each start by a trial parse, so the same component can handle
        /// either format.
        /// </summary>
        Detect
    }

    public TextTypes TextType { get; set; } = TextTypes.JSON;

    private StringExpressionHandler textHandler;
    public StringExpressionHandler TextHandler { set => textHandler = value; }

    /// <summary>
    /// The whole text is parsed and any exception means false. For example, "&lt;a&gt;1&lt;/a&gt;"
    /// fails here and goes to the XML parser, so malformed JSON in Detect mode surfaces as an XML
    /// error.
    /// </summary>
    private bool IsJSON()
    {
        try
        {
            JToken.Parse(Text);
            return true;
        }
        catch
        {
            // If exception fires then this is not JSON
            return false;
        }
    }

    private void AnalyzeJSON(Dictionary<string, Variable> variableMap)
    {
        // The text is parsed once and reused for every mapping; a parse error escapes before any
        // variable is set.
        JToken jToken = JToken.Parse(Text);
        foreach (var mapping in Mappings)
        {
            var path = mapping.Key;
            var variableName = mapping.Value;
            logFormatter.Trace("Mapping path '" + path + "' to variable '" + variableName + "'");

            // SelectToken returns null when nothing matches and throws when the path matches more
            // than one token.
            JToken result = jToken.SelectToken(path);
            if (result == null)
            {
                logFormatter.Trace("Path '" + path + "' could not be found, variable '" + variableName + "' will not be updated");
                continue;
            }

            // A JSON null becomes an empty string, so {"a":null} with path "a" sets the variable
            // to "". An object or array sets its JSON text, for example {"b":1}.
            SetVariable(variableMap, variableName, (result is JValue ? result.Value<string>() : result.ToString(Newtonsoft.Json.Formatting.None)) ?? string.Empty);

        }
    }

    /// <summary>
    /// Every element is walked, and each locally declared namespace is registered so XPath can use
    /// prefixes. XPath has no default namespace, so an empty prefix is registered as DEFAULT. For
    /// example, &lt;root xmlns="urn:x"&gt;&lt;item/&gt;&lt;/root&gt; is addressed as
    /// /DEFAULT:root/DEFAULT:item.
    /// </summary>
    private XmlNamespaceManager GetAllNamespaces(XDocument document, XmlNameTable nameTable)
    {
        var namespaceManager = new XmlNamespaceManager(nameTable);
        var navigator = document.CreateNavigator();
        // Starting from the document root, this visits every element in document order.
        while (navigator.MoveToFollowing(XPathNodeType.Element))
        {
            foreach (var ns in navigator.GetNamespacesInScope(XmlNamespaceScope.Local))
            {
                string prefix = ns.Key;
                if (string.IsNullOrEmpty(prefix))
                {
                    prefix = "DEFAULT";
                }
                namespaceManager.AddNamespace(prefix, ns.Value);
            }
        }
        return namespaceManager;
    }

    private void AnalyzeXML(Dictionary<string, Variable> variableMap)
    {
        // The text is encoded as UTF-8 and read through an XmlTextReader so the reader's name
        // table can be shared with the namespace manager.
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(Text)))
        {
            using (var xtr = new XmlTextReader(ms))
            {
                // No XmlResolver is set, so no external resources are fetched while the document
                // loads.
                xtr.XmlResolver = null;
                var xDocument = XDocument.Load(xtr);
                var nameTable = xtr.NameTable;
                var xnm = GetAllNamespaces(xDocument, nameTable);

                foreach (var mapping in Mappings)
                {
                    var path = mapping.Key;
                    var variableName = mapping.Value;
                    logFormatter.Trace("Mapping path '" + path + "' to variable '" + variableName + "'");

                    // The result may be a boolean, a number, a string or a node sequence; a node
                    // sequence yields the value of its first node, and the result is converted
                    // with ToString. Paths wrapped in string() or number() give
                    // scalar values; for example, string(/a) on <a>5</a> sets "5".
                    object result = xDocument.XPathEvaluate(path, xnm);
                    if (result is IEnumerable<object> nodes)
                    {
                        var node = nodes.FirstOrDefault();
                        result = node switch { XElement e => e.Value, XAttribute a => a.Value, XText t => t.Value, _ => node };
                    }
                    if (result == null)
                    {
                        logFormatter.Trace("Path '" + path + "' could not be found, variable '" + variableName + "' will not be updated");
                        continue;
                    }

                    SetVariable(variableMap, variableName, result.ToString() ?? string.Empty);

                }
            }
        }
    }

    /// <summary>
    /// A mapping to an unknown variable throws ArgumentException, and variables set by earlier
    /// mappings keep their new values.
    /// </summary>
    private void SetVariable(Dictionary<string, Variable> variableMap, string variableName, string variableValue)
    {
        if (!variableMap.TryGetValue(variableName, out Variable variable))
        {
            throw new ArgumentException("VariableName='" + variableName + "' not found.");
        }

        logFormatter.Trace("Variable '" + variableName + "' set to '" + variableValue + "'");
        variable.Set(variableValue);
    }

    private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
    {
        if (textHandler != null)
        {
            Text = textHandler();
        }

        // The handler has already run when this check is made, so its expression is evaluated even
        // when there is nothing to map.
        if (Mappings.Count == 0)
        {
            logFormatter.Trace("No mappings defined, nothing to do...");
            return EventResults.MoveToNextComponent;
        }

        // Null, empty or whitespace-only text leaves every mapped variable unchanged instead of
        // failing to parse.
        if (string.IsNullOrWhiteSpace(Text))
        {
            logFormatter.Trace("Text is empty, skipping variable mapping...");
            return EventResults.MoveToNextComponent;
        }

        logFormatter.Trace("Start executing component with TextType='" + TextType.ToString() + "' - Text='" + Text + "' - Parsing text...");
        if (TextType == TextTypes.JSON)
        {
            AnalyzeJSON(variableMap);
        }
        else if (TextType == TextTypes.XML)
        {
            AnalyzeXML(variableMap);
        }
        else
        {
            // In Detect mode the text is parsed twice when it is valid JSON: once to test it and
            // once to map it.
            if (IsJSON())
            {
                AnalyzeJSON(variableMap);
            }
            else
            {
                AnalyzeXML(variableMap);
            }
        }

        return EventResults.MoveToNextComponent;
    }

    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => Task.FromResult(ExecuteStart(variableMap));

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
