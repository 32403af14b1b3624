/*
 * Maps an updates root whose update elements sit directly under it, with no wrapper, into
 * UpdatesList.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace _BRIVOLIA.SBC
{
    [XmlRoot(ElementName = "updates")]
    public class SbcUpdates
    {
        [XmlElement(ElementName = "update")]
        public List<SbcUpdate> UpdatesList { get; set; }
    }
}
