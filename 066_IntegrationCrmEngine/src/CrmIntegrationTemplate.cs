/*
 * Defines the XML shape of a loaded integration template, rooted at a Crm element. It holds name,
 * country, version, feature flags, page size, number and connection options, parameters,
 * authentication and scenarios. The constructor makes Parameters and Scenarios empty arrays and
 * Authentication a default object, so readers never see null when the XML leaves them out.
 * NumberOptions and ConnectionOptions stay null unless present.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace Integration.Crm.Engine
{
	[XmlRoot(ElementName="Crm")]
	public class CrmIntegrationTemplate
	{
		public CrmIntegrationTemplate()
		{
			Parameters = Array.Empty<ProtocolParameter>();
			Scenarios = Array.Empty<ProtocolScenario>();
			Authentication = new ProtocolAuthentication();
		}

		[XmlAttribute(AttributeName = "Country")]
		public string Country { get; set; } = "";

		[XmlAttribute(AttributeName = "Name")]
		public string Name { get; set; } = "";

		[XmlAttribute(AttributeName = "Version")]
		public int Version { get; set; }
		
		/// <summary>
		/// Defaults to true when the attribute is absent, while SupportsEmojis defaults to false.
		/// </summary>
		[XmlAttribute(AttributeName = "SupportsTranscription")]
		public bool SupportsTranscription { get; set; } = true;

		[XmlAttribute(AttributeName = "SupportsEmojis")]
		public bool SupportsEmojis { get; set; } = false;

		[XmlAttribute(AttributeName = "ListPageSize")]
		public int ListPageSize { get; set; }

		[XmlElement(ElementName = "Number")]
		public NumberOptions NumberOptions { get; set; }

		[XmlElement(ElementName = "Connection")]
		public ConnectionOptions ConnectionOptions { get; set; }

		[XmlArray("Parameters")]
		[XmlArrayItem("Parameter")]
		public ProtocolParameter[] Parameters { get; set; }
		
		[XmlElement(ElementName = "Authentication")]
		public ProtocolAuthentication Authentication { get; set; }

		[XmlArray("Scenarios")]
		[XmlArrayItem("Scenario")]
		public ProtocolScenario[] Scenarios { get; set; }

		public override string ToString() => Name;
	}

	public class NumberOptions
	{
		public NumberOptions()
		{
		}

		/// <summary>
		/// Written to JSON as the enum member name rather than its number.
		/// </summary>
		[XmlAttribute(AttributeName = "Prefix")]
		[JsonConverter(typeof(StringEnumConverter))]
		public InternationalPrefix Prefix { get; set; }

		/// <summary>
		/// Kept as text, not a number, and empty when the attribute is absent.
		/// </summary>
		[XmlAttribute(AttributeName = "MaxLength")]
		public string MaxLength { get; set; } = "";
	}

	public class ConnectionOptions
	{
		public ConnectionOptions()
		{
		}

		[XmlAttribute(AttributeName = "MaxConcurrentRequests")]
		public int MaxCouncurrentRequests { get; set; }
	}
}
