/*
 * Serializes as GatewayParameterValue, adding a description and name to the inherited snapshot
 * data.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
	[DataContract(Name = "GatewayParameterValue")]
	public record XGatewayParameterValue : XSnapshot
	{
		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string Name { get; set; }
	}
}
