/*
 * Wraps an XML root element so that dynamic member access reads it. An attribute of that name is
 * tried first, then child elements. A leaf element yields its text, an element with children
 * yields another DynamicXml, and repeated same-named children yield a list mixing both.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace Integration.Crm.Engine
{
    internal class DynamicXml : DynamicObject
    {
        private readonly XElement _root;

        private DynamicXml(XElement root)
        {
            _root = root;
        }

        public static DynamicXml Parse(string xmlString)
        {
            return new DynamicXml(XDocument.Parse(xmlString).Root);
        }

        public static DynamicXml Load(string filename)
        {
            return new DynamicXml(XDocument.Load(filename).Root);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;

            // Thrown on every member access when the wrapper holds no root.
            if (_root == null)
                throw new Exception("Invalid xml");

            XAttribute attribute = _root.Attribute(binder.Name);
            if (attribute != null)
            {
                result = attribute.Value;
                return true;
            }

            var elements = _root.Elements(binder.Name);
            // Two or more children with the name produce a List of objects. A single child is
            // handled below.
            if (elements.Count() > 1)
            {
                result = elements.Select(n =>
                {
                    if (n.HasElements == false)
                        return n.Value;
                    return (object)new DynamicXml(n);
                }).ToList();
            }
            else
            {
                XElement element = _root.Element(binder.Name);
                if (element != null)
                {
                    if (element.HasElements == false)
                        result = element.Value;
                    else
                        result = new DynamicXml(element);
                    return true;
                }
            }
            // An unknown name still reports success with a null result, so dynamic access to it
            // yields null instead of a binder exception.
            return true;
        }
    }
}
