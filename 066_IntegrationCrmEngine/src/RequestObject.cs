/*
 * Models a tree of request data: objects hold values, nested objects and arrays, and arrays hold
 * any mix of the three. Every node carries a Key and optional If and SkipIf expressions, which
 * IsSkipped evaluates to decide whether the node is used. Evaluate expands a value's text,
 * repeating the parse Passes times.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Crm.Engine
{
	public abstract class RequestItem 
	{
		[XmlAttribute(AttributeName = "If")]
		public string If { get; set; } = "";

		[XmlAttribute(AttributeName = "SkipIf")]
		public string SkipIf { get; set; } = "";

		[XmlAttribute(AttributeName="Key")]
		public string Key { get; set; } = "";
	}

	public class RequestObject : RequestItem
	{
		public RequestObject()
		{
			Values = Array.Empty<RequestValue>();
			Objects = Array.Empty<RequestObject>();
			Arrays = Array.Empty<RequestArray>();
		}

		[XmlElement("Value")]
		public RequestValue[] Values { get; set; }

		[XmlElement("Object")]
		public RequestObject[] Objects { get; set; }

		[XmlElement("Array")]
		public RequestArray[] Arrays { get; set; }
	}

	public class RequestArray : RequestItem
	{
		public RequestArray()
		{
			Items = Array.Empty<RequestItem>();
		}

		/// <summary>
		/// The element name picks the concrete type of each item, so Value, Object and Array
		/// children keep their document order in one array.
		/// </summary>
		[XmlElement(ElementName = "Value", Type = typeof(RequestValue))]
		[XmlElement(ElementName = "Object", Type = typeof(RequestObject))]
		[XmlElement(ElementName = "Array", Type = typeof(RequestArray))]
		public RequestItem[] Items { get; set; }
	}

	public class RequestValue : RequestItem
	{
		public RequestValue()
		{
		}

		[XmlAttribute(AttributeName = "Type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public ValueType ValueType { get; set; }

		[XmlText]
		public string Value { get; set; } = "";

		[XmlAttribute(AttributeName = "Passes")]
		public int Passes { get; set; }
	}
}
