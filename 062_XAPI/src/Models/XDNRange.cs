/*
 * A span of numbers from From to To, where both ends are optional and ENLNumber checks each one
 * separately.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DNRange")]
public class XDNRange
{
    [DataMember]
    [ENLNumber]
    public string? From { get; set; }

    [DataMember]
    [ENLNumber]
    public string? To { get; set; }
}
