/*
 * One keypress rule of a receptionist menu, holding the key input, the forward type, the target
 * number with its peer type, and free-form custom data.
 */
using SOLLAVEX.Configuration;

namespace XAPI.Models;

[System.Runtime.Serialization.DataContract(Name = "ReceptionistForward")]
public record XReceptionistForward : XSnapshot
{
    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Required]
    public SOLLAVEX.Configuration.IVRForwardType? ForwardType { get; set; }
    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.LongString()]
    public string Input { get; set; }

    [System.Runtime.Serialization.DataMember()]
    public XPeerType? PeerType { get; set; }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.LongString()]
    public string CustomData { get; set; }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    public string ForwardDN { get; set; }
}
