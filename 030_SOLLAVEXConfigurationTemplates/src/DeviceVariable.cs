/*
 * Gives template variables a typed array of choices read from XML. The constructor runs LoadOption
 * and then builds Choices from the first option child that has a name attribute. It creates one T
 * for each named value child, and each T loads itself through LoadFromXml with the value text, the
 * name and the whole variable element.
 */
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates;

public abstract class DeviceVariable<T> : TemplateVariable where T : DeviceVariableChoice, new()
{
    public T[]? Choices { get; protected set; }

    internal DeviceVariable(string name, XElement xmlVar) : base(name, xmlVar)
    {
        LoadOption(xmlVar);
        Choices = LoadChoices(xmlVar);
    }

    private static T[] LoadChoices(XElement xmlVar)
    {
        XElement? options = xmlVar.Elements("option").FirstOrDefault(x => x.Attribute("name") != null);

        List<T> list = new();

        if (options != null)
        {
            foreach (XElement elm in options.Elements("value").Where(x => x.Attribute("name") != null))
            {
                string val = elm.Value;
                string name = elm.Attribute("name")?.Value ?? string.Empty;

                T choice = new();
                choice.LoadFromXml(val, name, xmlVar);

                list.Add(choice);
            }
        }

        // An absent named option element gives an empty array, never null.
        return list.ToArray();
    }
}

public abstract class DeviceVariableChoice
{
    public string Name { get; protected set; } = string.Empty;
    public string DisplayName { get; protected set; } = string.Empty;

    internal DeviceVariableChoice()
    {
    }

    public abstract int Count { get; }
    internal abstract void LoadFromXml(string name, string displayName, XElement xmlVar);
}
