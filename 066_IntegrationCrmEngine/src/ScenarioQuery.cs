/*
 * XML and JSON shape of a SQL scenario step: database kind, connection string, statement text, a
 * pass count for the statement and a skip condition. In JSON the database kind is written by name.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Crm.Engine
{
	[XmlRoot(ElementName = "Query")]
	public class ScenarioQuery
	{
		public ScenarioQuery()
		{

		}

		[XmlAttribute(AttributeName = "SkipIf")]
		public string SkipIf { get; set; } = "";

		[XmlAttribute(AttributeName = "DatabaseType")]
		[JsonConverter(typeof(StringEnumConverter))]
		public SQLDatabaseType DatabaseType { get; set; }

		[XmlAttribute(AttributeName = "ConnectionString")]
		public string ConnectionString { get; set; } = "";

		[XmlAttribute(AttributeName = "Statement")]
		public string Statement { get; set; } = "";

		[XmlAttribute(AttributeName = "StatementPasses")]
		public int StatementPasses { get; set; }
	}

}
