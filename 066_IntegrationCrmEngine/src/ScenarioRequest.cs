/*
 * XML and JSON shape of a REST scenario step. It holds the URL, the request type, the request and
 * response encodings, the message with its pass count, the content type, headers, posted values
 * and a skip condition. The constructor starts Headers as an empty array and PostValues as an
 * empty object. The two ShouldSerialize methods leave either one out of the written template when
 * it holds nothing, so an empty Headers or PostValues element is never emitted.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Crm.Engine
{
	[XmlRoot(ElementName = "Request")]
	public class ScenarioRequest
	{
		public ScenarioRequest()
		{
			Headers = Array.Empty<RequestValue>();
			PostValues = new RequestObject();
		}

		[XmlAttribute(AttributeName = "SkipIf")]
		public string SkipIf { get; set; } = "";

		[XmlAttribute(AttributeName = "RequestEncoding")]
		[JsonConverter(typeof(StringEnumConverter))]
		public RequestEncodingType RequestEncoding { get; set; }

		[XmlAttribute(AttributeName = "RequestType")]
		[JsonConverter(typeof(StringEnumConverter))]
		public RequestType RequestType { get; set; }

		[XmlAttribute(AttributeName = "ResponseType")]
		[JsonConverter(typeof(StringEnumConverter))]
		public ResponseType ResponseType { get; set; }

		[XmlAttribute(AttributeName = "Url")]
		public string Url { get; set; } = "";

		[XmlAttribute(AttributeName = "Message")]
		public string Message { get; set; } = "";

		[XmlAttribute(AttributeName = "RequestContentType")]
		public string RequestContentType { get; set; } = "";

		[XmlAttribute(AttributeName = "MessagePasses")]
		public int MessagePasses { get; set; }

		/// <summary>
		/// Each header is a RequestValue read from a Value element inside Headers.
		/// </summary>
		[XmlArray("Headers")]
		[XmlArrayItem("Value")]
		public RequestValue[] Headers { get; set; }

		[XmlElement("PostValues")]
		public RequestObject PostValues { get; set; }

		public bool ShouldSerializeHeaders()
		{
			return Headers.Length > 0;
		}

		public bool ShouldSerializePostValues()
		{
			return this.PostValues.HasContent();
		}
	}
}
