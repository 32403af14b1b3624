/*
 * Maps one update XML element to string properties for version, type, description, description
 * link, resource name and phone-system version.
 */
using System;
using System.Xml.Serialization;

namespace _BRIVOLIA.SBC
{
    [XmlRoot(ElementName = "update")]
    public class SbcUpdate
    {
        [XmlElement(ElementName = "version")]
        public string stVersion { get; set; }
        /// <summary>
        /// Parsed on every access. Version.Parse throws when stVersion is null or not a version
        /// string: "1.2.3" parses, "1.2-beta" does not.
        /// </summary>
        public Version SbcVersion
        {
            get
            {
                return Version.Parse(this.stVersion);
            }
        }
        [XmlElement(ElementName = "type")]
        public string Type { get; set; }
        [XmlElement(ElementName = "description_link")]
        public DescriptionLink DescriptionLink { get; set; }
        [XmlElement(ElementName = "description")]
        public string Description { get; set; }
        [XmlElement(ElementName = "resource_name64")]
        public string ResourceName { get; set; }
        [XmlElement(ElementName = "pbx_version")]
        public string PbxVersions { get; set; }

    }
}
