/*
 * Holds one hotfix entry from the feed, mapped by XmlSerializer from child elements. The
 * pbx_version element holds a comma-separated list of server versions that is parsed later. The
 * sequence element orders hotfixes and is compared with the installed hotfix number.
 */
using System.Xml.Serialization;

namespace ProductUpdater.Categories.Hotfixes;

public class HotfixModel
{
    [XmlElement("fileName")]
    public string FileName { get; set; }
    [XmlElement("name")]
    public string Name { get; set; }
    [XmlElement("sequence")]
    public int Sequence { get; set; }
    [XmlElement("description")]
    public string Description { get; set; }
    [XmlElement("description_link")]
    public string DescriptionLink { get; set; }
    [XmlElement("pbx_version")]
    public string PbxVersion { get; set; }
    [XmlElement("targetos")]
    public string TargetOS { get; set; }
}
