/*
 * Reads transfer settings from the attributes of an XML element.
 */
using System;
using System.Xml.Linq;
namespace SOLLAVEX.Configuration.Templates;

internal class XferTypeData
{
    public bool Enabled { get; private set; }

    internal void Load(XElement elm)
    {
        // Enabled is reset first, so a null element leaves transfer disabled; only the exact
        // lowercase "true" enables it.
        Enabled = false;
        if (elm == null)
            return;
        Enabled = elm.Attribute("enabled")?.Value == "true";
        // A missing attribute sets its value to null, replacing the empty default.
        BXferValue = elm.Attribute("bxfer_Value")?.Value;
        AttXferValue = elm.Attribute("attxfer_Value")?.Value;
        BXferDkType = elm.Attribute("bxfer_DkType")?.Value;
        AttXferDkType = elm.Attribute("attxfer_DkType")?.Value;
    }

    public string BXferValue { get; private set; } = string.Empty;
    public string AttXferValue { get; private set; } = string.Empty;
    public string BXferDkType { get; private set; } = string.Empty;
    public string AttXferDkType { get; private set; } = string.Empty;
}
