/*
 * Record pairing an Id key with a required FriendlyName.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "EmergencyGeoLocation")]
public record XEmergencyGeoLocation
{
    [DataMember]
    [Key]
    public string? Id { get; set; }

    /// <summary>
    /// By default, Required also rejects empty or whitespace-only names.
    /// </summary>
    [DataMember]
    [ShortString]
    [Required]
    public string? FriendlyName { get; set; }
}
