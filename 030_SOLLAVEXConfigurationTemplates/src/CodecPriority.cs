/*
 * Holds one codec choice read from a template: the option value and display text, the template
 * variable and priority slot it belongs to, and an optional payload variable and payload value.
 * CodecSet creates it with the parameterless constructor and then fills the internal setters.
 */
namespace SOLLAVEX.Configuration.Templates;

/// <summary>Used in templates to store codecs</summary>
public class CodecPriority
{
    internal CodecPriority(string value, string displayText)
    {
        Value = value;
        DisplayText = displayText;
        PayLoadVarName = null;
        PayLoad = null;
    }

    /// <summary>dummy constructor for serialization</summary>
    internal CodecPriority()
    {
        Value = DisplayText = string.Empty;
        PayLoadVarName = null;
        PayLoad = null;
    }

    internal string? Id { get; set; }

    internal string? PayLoadVarName { get; set; }
    internal string? PayLoad { get; set; }

    public string Value { get; internal set; }

    /// <summary>Codec display name</summary>
    public string DisplayText { get; internal set; }

    /// <summary>Name in template </summary>
    public string CodecVarName { get; internal set; }

    public string Priority { get; internal set; }
}
