/*
 * Maps the hotfix feed's root "doc" element, whose repeated "item" children become HotfixModel
 * entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ProductUpdater.Categories.Hotfixes
{
    [XmlRoot("doc")]
    public class HotfixList
    {
        [XmlElement("item")]
        public List<HotfixModel> Updates { get; set; }
    }
    
}
