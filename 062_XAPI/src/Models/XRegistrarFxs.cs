/*
 * FXS gateway registration that links a device, keyed by its MAC address, to a required interface
 * link string.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models;

[System.Runtime.Serialization.DataContract(Name = "RegistrarFxs")]
public class XRegistrarFxs
{
    /// <summary>
    /// Key makes MacAddress the entity identity, so registrations are looked up and addressed by
    /// MAC.
    /// </summary>
    [Key()]
    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Required]
    [XAPI.Validators.MacAddress()]
    public string MacAddress { get; set; }

    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Required]
    [XAPI.Validators.ShortString()]
    public string InterfaceLink { get; set; }
}
