/*
 * Carries the next free extension number, held as a string.
 */
using System.Runtime.Serialization;

using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "FirstAvailableNumber")]
public record XFirstAvailableNumber
{
    [DataMember]
    public string? Number { get; set; }
}
