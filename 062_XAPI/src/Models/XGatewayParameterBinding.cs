/*
 * A plain class, so it compares by reference, pairing two integer ids with an optional custom
 * string. Gateways hold arrays of these for inbound, outbound and source identification.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "GatewayParameterBinding")]
public class XGatewayParameterBinding
{
    [DataMember]
    [LongString]
    [Pbx(Name = "CustomValue")]
    public string? Custom { get; set; }

    [DataMember]
    [ConverterIgnore]
    [Required]
    public int ParamId { get; set; }

    [DataMember]
    [ConverterIgnore]
    [Required]
    public int ValueId { get; set; }
}
