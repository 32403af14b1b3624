/*
 * Maps a description_link XML element: its title attribute and its text content become Title and
 * Text.
 */
using System.Xml.Serialization;

namespace _BRIVOLIA.SBC
{
    [XmlRoot(ElementName = "description_link")]
    public class DescriptionLink
    {
        [XmlAttribute(AttributeName = "title")]
        public string Title { get; set; }
        [XmlText]
        public string Text { get; set; }

    }
}
