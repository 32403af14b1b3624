/*
 * Reads and writes prompt set XML with two parts. An info element holds language, id, name,
 * version and system attributes plus description and langopts children, and a prompts element
 * lists prompt elements. PromptItems.FromXML fills the set info through LoadInfo and builds each
 * item with PromptItem.FromXML. SaveInfo writes the info back into an existing node and leaves the
 * prompt list alone.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ConfigurationManagementModel;

public class PromptItem
{
    public string ID { get; set; }
    public string FileName { get; set; }
    public string Description { get; set; }

    public PromptItem()
    {
        ID = "";
        FileName = "";
        Description = "";
    }

    /// <summary>
    /// The id and file attributes must be present or reading Value throws; a missing description
    /// becomes empty.
    /// </summary>
    public static PromptItem FromXML(XElement node)
    {
        return new PromptItem
        {
            ID = node.Attribute("id").Value,
            FileName = node.Attribute("file").Value,
            Description = node.Element("description")?.Value ?? ""
        };
    }

    public XNode ToXML()
    {
        var xmlItem = new XElement("prompt");
        xmlItem.Add(new XAttribute("id", ID));
        xmlItem.Add(new XAttribute("file", FileName));
        xmlItem.Add(new XElement("description", Description));
        return xmlItem;
    }
}

public class PromptItems
{
    public string Language { get; set; }
    public string ID { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string Description { get; set; }
    public bool System { get; set; }
    public bool AlternativeNumbers { get; set; }
    public PromptItem[] Items { get; set; }

    public PromptItems()
    {
        Language = "";
        ID = "";
        Name = "";
        Version = "";
        Description = "";
        Items = Array.Empty<PromptItem>();
    }

    /// <summary>
    /// A missing info element, prompts element, attribute or child read here throws instead of
    /// giving a default.
    /// </summary>
    public static PromptItems FromXML(XElement root)
    {
        var group = new PromptItems();

        group.LoadInfo(root.Element("info")!);

        group.Items = root.Element("prompts")!.Elements("prompt").Select(PromptItem.FromXML).ToArray();

        return group;
    }

    void LoadInfo(XElement infoNode)
    {
        Language = infoNode.Attribute("language")!.Value;
        ID = infoNode.Attribute("id")!.Value;
        Name = infoNode.Attribute("name")!.Value;
        Version = infoNode.Attribute("version")!.Value;
        // Flags are true only for the exact text "1"; anything else, such as "true", reads as
        // false.
        System = infoNode.Attribute("system")!.Value == "1";
        Description = infoNode.Element("description")!.Value;
        AlternativeNumbers = infoNode.Element("langopts")!.Attribute("num_style")!.Value == "1";
    }

    /// <summary>
    /// Only sets existing attributes and elements, so the node must already have the full info
    /// layout.
    /// </summary>
    public void SaveInfo(XElement infoNode)
    {
        infoNode.Attribute("language")!.Value = Language;
        infoNode.Attribute("id")!.Value = ID;
        infoNode.Attribute("name")!.Value = Name;
        infoNode.Attribute("version")!.Value = Version;
        infoNode.Attribute("system")!.Value = System ? "1" : "0";
        infoNode.Element("description")!.Value = Description;
        infoNode.Element("langopts")!.Attribute("num_style")!.Value = AlternativeNumbers ? "1" : "0";
    }
}
