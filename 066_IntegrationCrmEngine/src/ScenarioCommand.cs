/*
 * XML and JSON shape of a NoSQL scenario step. It holds database kind, connection string, database
 * and collection names, the command with its pass count and type, a skip condition, Skip and Limit
 * text, and a command-data tree. CommandData starts as an empty object, and
 * ShouldSerializeCommandData leaves it out of the output unless it has at least one value, object
 * or array.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Crm.Engine
{
	[XmlRoot(ElementName="Command")]
	public class ScenarioCommand
	{
		public ScenarioCommand()
		{
			CommandData = new RequestObject();
		}

		[XmlAttribute(AttributeName = "SkipIf")]
		public string SkipIf { get; set; } = "";

		[XmlAttribute(AttributeName = "DatabaseType")]
		[JsonConverter(typeof(StringEnumConverter))]
		public NoSQLDatabaseType DatabaseType { get; set; }

		[XmlAttribute(AttributeName = "ConnectionString")]
		public string ConnectionString { get; set; } = "";

		[XmlAttribute(AttributeName = "Database")]
		public string Database { get; set; } = "";

		[XmlAttribute(AttributeName = "Collection")]
		public string Collection { get; set; } = "";

		[XmlAttribute(AttributeName = "Command")]
		public string Command { get; set; } = "";

		[XmlAttribute(AttributeName = "CommandPasses")]
		public int CommandPasses { get; set; }

		[XmlAttribute(AttributeName = "CommandType")]
		[JsonConverter(typeof(StringEnumConverter))]
		public NoSQLDatabaseCommandType CommandType { get; set; }

		[XmlElement("CommandData")]
		public RequestObject CommandData { get; set; }

		/// <summary>
		/// Skip and Limit are kept as text and are empty when absent.
		/// </summary>
		[XmlAttribute(AttributeName = "Skip")]
		public string Skip { get; set; } = "";

		[XmlAttribute(AttributeName = "Limit")]
		public string Limit { get; set; } = "";

		public bool ShouldSerializeCommandData()
		{
			return this.CommandData.HasContent();
		}
	}
}
