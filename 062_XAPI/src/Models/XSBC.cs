using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents session border controllers.
/// </summary>
[DataContract(Name = "SBC")]
public class XSBC
{
    /// <summary>
    /// The SBC name.
    /// </summary>
    [Key, Required]
    [DataMember]
    [AlphaNumericString]
    [MinLength(12)]
    [MaxLength(12)]
    public string Name { get; init; }

    /// <summary>
    /// The SBC display name.
    /// </summary>
    [DataMember, Required, ShortString]
    public string DisplayName { get; set; }

    /// <summary>
    /// The SBC password.
    /// </summary>
    [DataMember, Required, ShortString, AlphaNumericString]
    [MinLength(10)]
    public string Password { get; set; }

    /// <summary>
    /// Whether or not this SBC has an open connection to the server.
    /// </summary>
    [DataMember]
    public bool? HasConnection { get; init; }

    /// <summary>
    /// The SBC local IP.
    /// </summary>
    [DataMember, ShortString]
    public string LocalIPv4 { get; init; }

    /// <summary>
    /// The SBC public IP.
    /// </summary>
    [DataMember, ShortString]
    public string PublicIP { get; init; }

    /// <summary>
    /// The SBC group.
    /// </summary>
    [DataMember, ShortString]
    public string Group { get; set; }

    /// <summary>
    /// The SBC provision link.
    /// </summary>
    [DataMember]
    public string ProvisionLink { get; init; }

    /// <summary>
    /// The SBC phone mac address.
    /// </summary>
    [DataMember, ShortString]
    public string PhoneMAC { get; init; }

    /// <summary>
    /// The SBC phone ID.
    /// </summary>
    [DataMember]
    public int? PhoneUserId { get; init; }

    /// <summary>
    /// The SBC version.
    /// </summary>
    [DataMember, ShortString]
    public string Version { get; init; }
}
