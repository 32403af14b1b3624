/*
 * Models typed template options (bool, int, enum, string) that replace %%param%% placeholders in
 * template text. Create picks the subclass from the type attribute and calls Load, which reads the
 * common attributes and then the type's default and item map. FillParamValues looks the option up
 * by its element name in the supplied dictionary and substitutes that value, or the default when
 * the name is absent. For bool and enum options the value is first mapped through the item texts.
 * ThrowIfInvalid checks a value against the option's type and, for int, its limits.
 */
using System.Text;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates;

public abstract class BaseOption
{
    public bool Hidden { get; private set; }
    public bool Readonly { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Display { get; private set; }
    public string? ParamName { get; private set; }
    /// <summary>
    /// With param="vlan" this yields "%%vlan%%"; a missing param attribute yields "%%%%".
    /// </summary>
    protected string ParamToReplace => $"%%{ParamName}%%";

    internal virtual void Load(XElement? elm)
    {
        // A null element marks the option hidden and leaves Name empty and every other value at
        // its default.
        Hidden = elm == null;
        if (Hidden) return;

        Name = elm!.Name.LocalName;

        // An unparseable readonly value leaves Readonly false.
        if (bool.TryParse(elm.Attribute("readonly")?.Value ?? "false", out bool bVal))
            Readonly = bVal;

        ParamName = elm.Attribute("param")?.Value;
        Display = elm.Attribute("display")?.Value;
    }

    protected BaseOption()
    {
    }

    internal static BaseOption? Create(XElement elm)
    {
        // The type match ignores case; an unknown or absent type returns null without loading
        // anything.
        BaseOption? option = elm.Attribute("type")?.Value?.ToLowerInvariant() switch
        {
            "bool" => new BoolOption(),
            "int" => new IntOption(),
            "enum" => new EnumOption(),
            "string" => new StringOption(),
            _ => null
        };

        option?.Load(elm);

        return option;
    }

    public abstract StringBuilder FillParamValues(StringBuilder content, IDictionary<string, string> options);

    internal abstract void ThrowIfInvalid(object val);
}

public class BoolOption : BaseOption
{
    public bool Default { get; private set; }

    private readonly Dictionary<bool, string> _mapValues = new();

    internal override void Load(XElement? elm)
    {
        base.Load(elm);
        if (Hidden) return;

        if (bool.TryParse(elm!.Attribute("default")?.Value ?? "false", out bool bVal))
            Default = bVal;

        foreach (XElement item in elm.Elements("item"))
        {
            // Item values are compared case-insensitively, so value="True" sets the text for true;
            // a later item with the same value overwrites an earlier one.
            if (item?.Attribute("value")?.Value?.ToLowerInvariant() == "false")
            {
                _mapValues[false] = item.Value;
            }

            if (item?.Attribute("value")?.Value?.ToLowerInvariant() == "true")
            {
                _mapValues[true] = item.Value;
            }
        }
    }

    public override StringBuilder FillParamValues(StringBuilder content, IDictionary<string, string> options)
    {
        if (options.TryGetValue(Name!, out string? valueStr))
        {
            // bool.Parse accepts true or false in any case and throws on anything else; a value
            // with no matching item text throws KeyNotFoundException.
            bool value = bool.Parse(valueStr);
            return content.Replace(ParamToReplace, _mapValues[value]);
        }

        return content.Replace(ParamToReplace, _mapValues[Default]);
    }

    public StringBuilder FillValue(StringBuilder content, bool value) => content.Replace(ParamToReplace, _mapValues[value]);

    /// <summary>
    /// Only the type is checked: a value that is not a bool throws InvalidCastException.
    /// </summary>
    internal override void ThrowIfInvalid(object val) => _ = (bool)val;
}

public class IntOption : BaseOption
{
    public int MinValue { get; private set; } = int.MinValue;
    public int MaxValue { get; private set; } = int.MaxValue;
    public int? Default { get; private set; }

    internal override void ThrowIfInvalid(object val)
    {
        // Limits are inclusive and a null value passes. For example, with minvalue 1 and maxvalue
        // 4094, 4094 is accepted while 4095 throws.
        if ((int?)val is { } value && (value < MinValue || value > MaxValue))
            throw new ArgumentOutOfRangeException($"Provided value {val} is out of range {MinValue}..{MaxValue} for given option");
    }

    internal override void Load(XElement? elm)
    {
        base.Load(elm);
        if (Hidden) return;

        if (int.TryParse(elm!.Attribute("default")?.Value, out int ival))
            Default = ival;

        if (int.TryParse(elm.Attribute("minvalue")?.Value, out ival))
            MinValue = ival;

        if (int.TryParse(elm.Attribute("maxvalue")?.Value, out ival))
            MaxValue = ival;
    }

    public override StringBuilder FillParamValues(StringBuilder content, IDictionary<string, string> options)
    {
        if (options.TryGetValue(Name!, out string? valueStr))
            return content.Replace(ParamToReplace, valueStr);

        // With neither a dictionary entry nor a default, the placeholder is replaced by an empty
        // string.
        return content.Replace(ParamToReplace, Default == null ? "" : Default.Value.ToString());
    }
}

public class EnumOption : BaseOption
{
    public IEnumerable<string> Values => _mapValues.Keys;

    public string Default { get; private set; } = "";
    private readonly Dictionary<string, string> _mapValues = new();

    internal override void ThrowIfInvalid(object val)
    {
        if (!_mapValues.ContainsKey((string)val))
            throw new ArgumentOutOfRangeException($"Value {val} is invalid for this Option");
    }

    internal override void Load(XElement? elm)
    {
        base.Load(elm);
        if (Hidden) return;

        foreach (XElement item in elm!.Elements("item"))
        {
            // Each item maps its value attribute to the text written into the file, and Values
            // exposes these keys.
            _mapValues[item.Attribute("value")!.Value] = item.Value;
        }

        Default = elm.Attribute("default")?.Value ?? "";
    }

    public override StringBuilder FillParamValues(StringBuilder content, IDictionary<string, string> options)
    {
        if (options.TryGetValue(Name!, out string? valueStr))
            return content.Replace(ParamToReplace, _mapValues[valueStr]);

        // The default must be one of the item values, otherwise the lookup throws
        // KeyNotFoundException.
        return content.Replace(ParamToReplace, _mapValues[Default]);
    }
}

public class StringOption : BaseOption
{
    public string Default { get; private set; } = "";

    internal override void Load(XElement? elm)
    {
        base.Load(elm);
        if (Hidden) return;

        Default = elm!.Attribute("default")?.Value ?? "";
    }

    public override StringBuilder FillParamValues(StringBuilder content, IDictionary<string, string> options)
    {
        if (options.TryGetValue(Name!, out string? valueStr))
            return content.Replace(ParamToReplace, valueStr);

        return content.Replace(ParamToReplace, Default);
    }

    internal override void ThrowIfInvalid(object val) => _ = (string)val;
}
