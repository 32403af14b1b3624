using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace GenericUtilsNet
{
    /// <summary>Node lookups on <see cref="XElement"/> by relative path ("header/models").</summary>
    public static class XmlExtensions
    {
        /// <summary>The value of the attribute <paramref name="name"/>, or null when it is missing.</summary>
        public static string GetAttribute(this XElement element, string name)
        {
            return element?.Attribute(name)?.Value;
        }

        /// <summary>The first element at <paramref name="path"/> below this one, or null.</summary>
        public static XElement SelectSingleNode(this XElement element, string path)
        {
            return element?.XPathSelectElement(path);
        }

        /// <summary>
        /// The first <paramref name="childName"/> child of the element at <paramref name="path"/> that
        /// has the attribute <paramref name="attributeName"/> (with the value <paramref name="attributeValue"/>
        /// when one is given), or null.
        /// </summary>
        public static XElement SelectSingleNode(this XElement element, string path, string childName, string attributeName, string attributeValue = null)
        {
            return element.SelectNodes(path, childName, attributeName, attributeValue)?.FirstOrDefault();
        }

        /// <summary>
        /// The <paramref name="childName"/> children of the element at <paramref name="path"/>, kept
        /// to those with the attribute <paramref name="attributeName"/> (and value <paramref name="attributeValue"/>)
        /// when these are given; null when there is no element at the path.
        /// </summary>
        public static IEnumerable<XElement> SelectNodes(this XElement element, string path, string childName, string attributeName = null, string attributeValue = null)
        {
            var parent = element.SelectSingleNode(path);
            if (parent == null)
                return null;
            return parent.Elements(childName).Where(e =>
                attributeName == null ||
                (e.Attribute(attributeName) is XAttribute a && (attributeValue == null || a.Value == attributeValue))).ToList();
        }
    }
}
