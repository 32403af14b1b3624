/*
 * Describes one scenario of a template: its id, its kind, and the request, SQL query or NoSQL
 * command it runs. It also holds the rule groups that match the response, the variables it
 * extracts and the outputs it produces. The ShouldSerialize methods follow the naming pattern that
 * XmlSerializer and Newtonsoft.Json both honour, so only the Request, Query or Command that
 * matches ScenarioType is written out. The constructor fills every nested object and array, so a
 * scenario read from sparse XML has empty but non-null parts.
 */
using System;
using System.Xml.Serialization;

using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Integration.Crm.Engine
{
	[XmlRoot(ElementName="Scenario")]
	public class ProtocolScenario
	{
		[XmlAttribute(AttributeName = "Id")]
		public string Id { get; set; } = "";

		[XmlAttribute(AttributeName = "Type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public ScenarioType ScenarioType { get; set; }

		[XmlElement(ElementName="Request")]
		public ScenarioRequest Request { get; set; }

		[XmlElement(ElementName="Query")]
		public ScenarioQuery Query { get; set; }

		[XmlElement(ElementName="Command")]
		public ScenarioCommand Command { get; set; }

		/// <summary>
		/// Each Rules element directly under Scenario becomes one group; no wrapping element is
		/// used.
		/// </summary>
		[XmlElement("Rules")]
		public MatchingRuleGroup[] RuleGroups { get; set; }

		[XmlArray("Variables")]
		[XmlArrayItem("Variable")]
		public ScenarioVariable[] Variables { get; set; }

		[XmlAttribute(AttributeName = "EntityId")]
		public string EntityId { get; set; } = "";

		[XmlAttribute(AttributeName = "EntityOrder")]
		public string EntityOrder { get; set; } = "";

		[XmlElement(ElementName = "Outputs")]
		public ScenarioOutputs Outputs { get; set; }

		public ProtocolScenario()
		{
			// REST is the default when the Type attribute is absent.
			ScenarioType = ScenarioType.REST;
			Request = new ScenarioRequest();
			Query = new ScenarioQuery();
			Command = new ScenarioCommand();
			RuleGroups = Array.Empty<MatchingRuleGroup>();
			Variables = Array.Empty<ScenarioVariable>();
			Outputs = new ScenarioOutputs();
		}

		public bool ShouldSerializeRequest()
		{
			return this.ScenarioType == ScenarioType.REST;
		}

		public bool ShouldSerializeQuery()
		{
			return this.ScenarioType == ScenarioType.SQLDatabase;
		}

		public bool ShouldSerializeCommand()
		{
			return this.ScenarioType == ScenarioType.NoSQLDatabase;
		}
	}

	public class ScenarioOutputs
	{
		public ScenarioOutputs()
		{
			Items = Array.Empty<ScenarioOutput>();
		}

		[XmlElement(ElementName = "Output")]
		public ScenarioOutput[] Items { get; set; }

		[XmlAttribute(AttributeName = "Next")]
		public string Next { get; set; }

		[XmlAttribute(AttributeName = "AllowEmpty")]
		public bool AllowEmpty { get; set; }
	}

	public class ScenarioVariable
	{
		public ScenarioVariable()
		{
			Filter = Array.Empty<MatchingRule>();
		}

		[XmlAttribute(AttributeName = "Name")]
		public string Name { get; set; } = "";

		[XmlText]
		public string PathInternal { get; set; } = "";

		/// <summary>
		/// The Path attribute wins when it is non-empty; otherwise the element text is used.
		/// </summary>
		public string Path
		{
			get
			{
				if (!string.IsNullOrEmpty(PathAttribute))
				{
					return PathAttribute;
				}

				return PathInternal;
			}
		}

		[XmlAttribute(AttributeName = "LookupValue")]
		public string LookupValue { get; set; } = "";

		/// <summary>
		/// Read from Rule elements inside a Filter element.
		/// </summary>
		[XmlArray("Filter")]
		[XmlArrayItem("Rule")]
		public MatchingRule[] Filter { get; set; }

		[XmlAttribute(AttributeName = "Path")]
		public string PathAttribute { get; set; } = "";
	}

	public class MatchingRuleGroup
	{
		public MatchingRuleGroup()
		{
			this.Rules = Array.Empty<MatchingRule>();
		}

		[XmlElement("Rule")]
		public MatchingRule[] Rules { get; set; }
	}

	public class MatchingRule
	{
		public MatchingRule()
		{
		}

		[XmlAttribute(AttributeName = "Type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public MatchingType MatchingType { get; set; }

		/// <summary>
		/// The element text is the path that MatchingPath.GetPathElements turns into path elements;
		/// for the Equals type, ResponseMatcher evaluates Ethalon and compares the result as text.
		/// </summary>
		[XmlText]
		public string Path { get; set; } = "";

		[XmlAttribute(AttributeName = "Ethalon")]
		public string Ethalon { get; set; } = "";
	}

	public class ScenarioOutput
	{
		public ScenarioOutput()
		{
		}

		[XmlAttribute(AttributeName = "Type")]
		public string OutputType { get; set; } = "";

		[XmlAttribute(AttributeName = "Value")]
		public string Value { get; set; } = "";

		[XmlAttribute(AttributeName = "Passes")]
		public int Passes { get; set; }
	}
}
