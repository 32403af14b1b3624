using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XParking.
/// </summary>
[DataContract(Name = "Parking")]
public record XParking : XDN
{
}
