using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace GenericUtilsNet
{
    /// <summary>
    /// Parses XML text without document type definitions and without resolving outside
    /// resources, so entity expansion and external references in untrusted input are refused.
    /// </summary>
    public static class SafeXDocument
    {
        public static XDocument Parse(string text)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            return XDocument.Load(reader);
        }
    }
}
