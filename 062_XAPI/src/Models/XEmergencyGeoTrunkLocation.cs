/*
 * Carries one emergency location bound to a trunk. It is keyed by Id, and only members marked
 * DataMember are serialized, under the contract name EmergencyGeoTrunkLocation.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "EmergencyGeoTrunkLocation")]
public record XEmergencyGeoTrunkLocation
{
    [DataMember, Key]
    public string? Id { get; set; }
    [DataMember, Required]
    public XEmergencyGeoLocation? Location { get; set; }
    [DataMember, Required, LongString]
    public string? ProviderUri { get; set; }
    [DataMember, ShortString]
    public string? TrunkDn { get; set; }
}
