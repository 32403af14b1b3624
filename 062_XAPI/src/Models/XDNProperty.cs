/*
 * Named property record keyed by Name, with an optional description and a required value.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DNProperty")]
public record XDNProperty : XSnapshot
{
    [DataMember]
    [Required]
    [ShortString]
    [PropertyName]
    [Key]
    public string? Name { get; set; }

    [DataMember]
    [LongString]
    public string? Description { get; set; }

    /// <summary>
    /// Required rejects null or empty values, and MaxLength allows up to 131072 characters, so a
    /// value of 131073 characters fails.
    /// </summary>
    [DataMember]
    [Required]
    [MaxLength(131072)]
    public string? Value { get; set; }
}
