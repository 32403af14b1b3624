/*
 * Describes one gateway parameter as a serializable record: its name, its description, whether it
 * can have a DID, and separate lists of possible values for inbound, outbound and source
 * identification use, each of which may be null.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "GatewayParameter")]
public record XGatewayParameter : XSnapshot
{
    [DataMember]
    public bool CanHaveDID { get; set; }

    [DataMember]
    public string? Description { get; set; }

    [DataMember]
    public string? Name { get; set; }

    [DataMember]
    [ConverterIgnore]
    public string[]? InboundPossibleValues { get; set; }

    [DataMember]
    [ConverterIgnore]
    public string[]? OutboundPossibleValues { get; set; }

    [DataMember]
    [ConverterIgnore]
    public string[]? SourceIDPossibleValues { get; set; }
}
