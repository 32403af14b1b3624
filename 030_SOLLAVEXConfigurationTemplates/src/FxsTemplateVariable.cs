/*
 * Reads one named choice of an FXS template variable from XML: the result element whose name
 * attribute matches holds either a single text value or a map of its item children keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates;

public class FxsTemplateVariable : DeviceVariable<FxsTemplateVariableChoice>
{
    public FxsTemplateVariable(string name, XElement xmlVar)
        : base(name, xmlVar)
    {
    }
}

public class FxsTemplateVariableChoice : DeviceVariableChoice
{
    public string? SingleValue { get; private set; }

    public IDictionary<string, string?> Values { get; private set; } = new Dictionary<string, string?>();

    public FxsTemplateVariableChoice()
    {
    }

    internal override void LoadFromXml(string name, string? displayName, XElement xmlVar)
    {
        Name = name;
        DisplayName = displayName;

        var result = xmlVar.Elements("result").FirstOrDefault(x => x.Attribute("name") is not null && x.Attribute("name")!.Value == Name);
        var values = new Dictionary<string, string?>();
        if (result is not null)
        {
            var items = result.Elements("item");
            // A result without item children keeps its text in SingleValue and leaves Values
            // empty; with items, SingleValue is not set, and duplicate item names make
            // Dictionary.Add throw.
            if (!items.Any())
            {
                SingleValue = result.Value;
            }
            else
            {
                foreach (var item in items)
                    values.Add(item.Attribute("name")!.Value, item.Value);
            }
        }

        // Assigned even when no result matches, so Count is then zero; a single-value choice also
        // counts zero.
        Values = values;
    }

    public override int Count
    {
        get
        {
            return Values.Count;
        }
    }
}
