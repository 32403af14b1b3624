/*
 * Reads the header/Codecspriorities section of a template into codec choices grouped by priority.
 * The section's enabled and disabled attributes become SelectedValue and NotSelectedValue. Each
 * Codecspriority element that has both variableName and priority adds its value-bearing option
 * children as CodecPriority entries, tagged with that variable and priority. When PayloadTypeName
 * is present, the entries also get that payload variable and each option's payload. Non-empty
 * option ids are collected in CodecIds, and Available is set only once parsing finishes.
 */
using System.Xml.Linq;
using GenericUtilsNet;
using JetBrains.Annotations;

namespace SOLLAVEX.Configuration.Templates;

public class CodecSet
{
    public bool Available { get; }

    [PublicAPI]
    public Dictionary<string, List<CodecPriority>> CodecPrToCodecs { get; } = new();
    public HashSet<string> CodecIds { get; } = new();
    public string SelectedValue { get; } = "";
    public string NotSelectedValue { get; } = "";

    public CodecSet(XDocument doc)
    {
        XElement? codecspriorities = doc.Root!.SelectSingleNode("header/Codecspriorities");
        // Without the section the set stays empty, both values stay empty strings and Available
        // stays false.
        if (codecspriorities == null)
            return;

        SelectedValue = codecspriorities.GetAttribute("enabled");
        NotSelectedValue = codecspriorities.GetAttribute("disabled");

        IEnumerable<XElement>? elms = doc.Root.SelectNodes("header/Codecspriorities", "Codecspriority");
        if (elms == null)
            return;

        CodecPriority clr;
        foreach (XElement codPr in elms)
        {
            if (codPr.Attribute("variableName") != null && codPr.Attribute("priority") != null)
            {
                string codecVarName = codPr.Attribute("variableName")!.Value;
                string priority = codPr.Attribute("priority")!.Value;
                string? payCodVarName = null;
                if (codPr.Attribute("PayloadTypeName") != null)
                    payCodVarName = codPr.Attribute("PayloadTypeName")!.Value;

                if (!CodecPrToCodecs.ContainsKey(priority))
                    CodecPrToCodecs[priority] = new List<CodecPriority>();

                foreach (XElement elm in codPr.Elements())
                {
                    if (elm.NodeType == System.Xml.XmlNodeType.Comment) continue;
                    if (!elm.Name.LocalName.Equals("option"))
                        continue;
                    if (elm.Attribute("value") == null)
                        continue;
                    clr = new CodecPriority();
                    clr.DisplayText = elm.Value;
                    clr.Value = elm.Attribute("value")!.Value;
                    clr.CodecVarName = codecVarName;
                    clr.Priority = priority;
                    if (payCodVarName != null)
                    {
                        clr.PayLoadVarName = payCodVarName;
                        if (payCodVarName != null && elm.Attribute("payload") != null)
                            clr.PayLoad = elm.Attribute("payload")!.Value;
                    }

                    clr.Id = elm.GetAttribute("id");
                    if (!string.IsNullOrEmpty(clr.Id))
                        CodecIds.Add(clr.Id);
                    CodecPrToCodecs[priority].Add(clr);
                }
            }
        }

        Available = CodecPrToCodecs.Count > 0;
    }
}
