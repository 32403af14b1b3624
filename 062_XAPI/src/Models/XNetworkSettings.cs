using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XNetworkSettings.
/// </summary>
[DataContract(Name = "NetworkSettings")]
public class XNetworkSettings
{
    /// <summary>
    /// The ID of this instance.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// The value is not subject to change by the user.
    /// </remarks>
    [DataMember]
    public string Id { get; set; }

    /// <summary>
    /// The public network interface the PBX listens on to receive IP calls.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.IpAddress]
    public string PublicInterface { get; set; }

    /// <summary>
    /// The IPv6 binding is enabled.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? IpV6BindingEnabled { get; set; }

    /// <summary>
    /// All STUN queries are disabled.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? StunDisabled { get; set; }

    /// <summary>
    /// Represents a static NAT public IP mapping, because STUN is disabled.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.IpAddress]
    public string PublicStaticIP { get; set; }

    /// <summary>
    /// This is the DNS name of the primary STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string StunPrimaryHost { get; set; }

    /// <summary>
    /// This is the UDP port number of the primary STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Validators.Port]
    public int? StunPrimaryPort { get; set; }

    /// <summary>
    /// This is the DNS name of the secondary STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string StunSecondaryHost { get; set; }

    /// <summary>
    /// This is the UDP port number of the secondary STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Validators.Port]
    public int? StunSecondaryPort { get; set; }

    /// <summary>
    /// This is the DNS name of the third STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string StunThirdHost { get; set; }

    /// <summary>
    /// This is the UDP port number of the third STUN server.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Validators.Port]
    public int? StunThirdPort { get; set; }

    /// <summary>
    /// The keep alive frequency for STUN queries in seconds.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Range(0, 10000)]
    public int? StunQuery { get; set; }

    /// <summary>
    /// All trunks will use this FQDN instead of the public IP address
    /// as the "From" domain for SIP and SIP(s) Trunks.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string PbxPublicFQDN { get; set; }

    /// <summary>
    /// Allow P2P SIP media to an external IP address.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? DirectSIPAllowExternal { get; set; }

    /// <summary>
    /// This is the local domain name that will be used when a P2P SIP
    /// called is ringing on your phone.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    [Validators.LongString]
    public string DirectSIPLocalDomain { get; set; }

    /// <summary>
    /// The local port number used to send and receive SIP messages.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Validators.Port]
    public int? SipPort { get; set; }

    /// <summary>
    /// The local port number that the PBX tunnel will use for internal communications.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    [Validators.Port]
    public int? TunnelPort { get; set; }

    /// <summary>
    /// Use the sender's source IP and port as the outbound destination IP
    /// and port when responding to SIP and tunnel requests.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? AllowSourceAsOutbound { get; set; }

    /// <summary>
    /// Regularly send keep alive packets to verify that your Internet
    /// connection has not been dropped due to an inactive user.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Boolean".
    /// </remarks>
    [DataMember]
    public bool? FirewallKeepAlive { get; set; }

    /// <summary>
    /// The keep alive frequency in seconds.
    /// </summary>
    /// <remarks>
    /// JSON schema type is "Integer".
    /// </remarks>
    [DataMember]
    public int? FirewallKeepAliveInterval { get; set; }
}
