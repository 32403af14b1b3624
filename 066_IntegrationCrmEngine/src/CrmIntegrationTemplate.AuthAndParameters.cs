/*
 * Describes a template's authentication and its user-editable parameters. Authentication defaults
 * to the No type with no values. A parameter carries data and editor types, a name, parent, title,
 * validation text, default, comma-separated list values, and request URL and response scenario
 * settings.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Crm.Engine
{
	public class ProtocolAuthentication
	{
		public ProtocolAuthentication()
		{
			Values = Array.Empty<string>();
			Type = AuthenticationType.No;
		}

		[XmlAttribute(AttributeName = "Type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public AuthenticationType Type { get; set; }

		[XmlElement(ElementName = "Value")]
		public string[] Values { get; set; }
	}

	public class ProtocolParameter
	{
		public ProtocolParameter()
		{
		}

		[XmlAttribute(AttributeName = "Type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public ParameterType Type { get; set; }
		
		[XmlAttribute(AttributeName = "Editor")]
		[JsonConverter(typeof(StringEnumConverter))]
		public EditorType Editor { get; set; }

		[XmlAttribute(AttributeName = "Name")]
		public string Name { get; set; } = "";

		[XmlAttribute(AttributeName = "Parent")]
		public string Parent { get; set; } = "";

		[XmlAttribute(AttributeName = "Title")]
		public string Title { get; set; } = "";

		[XmlAttribute(AttributeName = "Validation")]
		public string Validation { get; set; } = "";

		[XmlAttribute(AttributeName = "Default")]
		public string Default { get; set; } = "";

		[XmlAttribute(AttributeName = "ListValues")]
		public string ListValuesText { get; set; } = "";

		/// <summary>
		/// Split from ListValuesText at every comma without trimming, so "a,b" gives two entries
		/// and an empty text gives one empty entry, not an empty array. XmlIgnore keeps it out of
		/// XML because ListValuesText carries the data.
		/// </summary>
		[XmlIgnore]
		public string[] ListValues
		{
			get
			{
				return ListValuesText?.Split(',') ?? Array.Empty<string>();
			}
		}

		[XmlAttribute(AttributeName = "RequestUrl")]
		public string RequestUrl { get; set; } = "";

		[XmlAttribute(AttributeName = "RequestUrlParameters")]
		public string RequestUrlParameters { get; set; } = "";

		[XmlAttribute(AttributeName = "ResponseScenario")]
		public string ResponseScenario { get; set; } = "";
	}
}
