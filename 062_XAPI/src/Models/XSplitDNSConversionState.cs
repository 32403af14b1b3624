/*
 * Defines the serialized states of a split DNS conversion, running from not defined through
 * triggered and in progress to finished.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;

namespace XAPI.Models
{
	[DataContract(Name = "SplitDNSConversionState")]
	public enum XSplitDNSConversionState
	{
		[EnumMember]
		NotDefined = 0,
		[EnumMember]
		ConversionTriggered = 1,
		[EnumMember]
		ConversionInProgress = 2,
		[EnumMember]
		ConversionFinished = 3
	}
}
