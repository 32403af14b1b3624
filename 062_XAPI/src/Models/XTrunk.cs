/*
 * Defines the trunk record the web API exposes, built on XDN and serialized through DataContract.
 * Nearly every member is nullable, so a client can leave a setting absent, which is distinct from
 * false, zero or empty. Validation attributes stack on each member and all of them must pass:
 * string length classes, list bounds, number formats, addresses and ports.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;
using _BRIVOLIA.AuditLog;
using SOLLAVEX.Configuration;

namespace XAPI.Models
{
    /// <summary>
    /// The contract name makes this serialize as Trunk, not XTrunk. Being a record deriving from
    /// XDN, equality compares these members and the inherited ones by value.
    /// </summary>
    [DataContract(Name = "Trunk")]
    public record XTrunk : XDN
    {
        [DataMember]
        [ConverterIgnore]
        public bool? IsOnline { get; set; }

        [DataMember]
        [LongString]
        public string? AuthID { get; set; }

        /// <summary>
        /// Unlike AuthID, the password is held as a ConcealedPassword object rather than a plain
        /// string.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        public ConcealedPassword AuthPassword { get; set; }

        [DataMember]
        public DirectionType? Direction { get; set; }

        [DataMember]
        [LongString]
        public string? ExternalNumber { get; set; }

        /// <summary>
        /// Three validators apply together: ShortString, Did and NotStarCode. A value failing any
        /// one of them is rejected.
        /// </summary>
        [DataMember]
        [ShortString]
        [Did]
        [NotStarCode]
        public string? OutboundCallerID { get; set; }

        [DataMember]
        public int? SimultaneousCalls { get; set; }

        [DataMember]
        [ConverterIgnore]
        [LongString]
        public string? ConfigurationIssue { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XTrunkMessaging Messaging { get; set; }

        /// <summary>
        /// Both StringList and DidList apply to each submission. StringList here takes the
        /// arguments 5000 and 50, while PublicInfoGroups uses 100 and 255.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        [StringList(5000, 50)]
        [DidList]
        public string[]? DidNumbers { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XGateway Gateway { get; set; }

        /// <summary>
        /// On an array, MaxLength limits the element count, so a client can send at most 100
        /// inbound formatting entries. The same cap applies to OutCIDFormatting and
        /// EmergencyGeoLocations.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        [MaxLength(100)]
        public XCIDFormatting[]? InCIDFormatting { get; set; }

        [DataMember]
        [ConverterIgnore]
        [MaxLength(100)]
        public XCIDFormatting[]? OutCIDFormatting { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XInboundRule[]? RoutingRules { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? UseSeparateAuthId { get; set; }

        /// <summary>
        /// Only SeparateAuthId carries the string validation. UseSeparateAuthId is a separate
        /// nullable flag, and this model does not tie the two together.
        /// </summary>
        [DataMember]
        [LongString]
        [ConverterIgnore]
        public string? SeparateAuthId { get; set; }

        [DataMember]
        [ConverterIgnore]
        [LongString]
        [UriWithPort]
        public string? SecondaryRegistrar { get; set; }

        [DataMember]
        [ConverterIgnore]
        [LongString]
        public string? PublicIPinSIP { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? E164ProcessIncomingNumber { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? DiversionHeader { get; set; }

        [DataMember]
        [LongString]
        [ConverterIgnore]
        public string? E164CountryCode { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? EnableInboundCalls { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? EnableOutboundCalls { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XTypeOfIPDestriction IPRestriction { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XTypeOfTransportRestriction TransportRestriction { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? PublishInfo { get; set; }

        [DataMember]
        [ConverterIgnore]
        [StringList(100, 255)]
        public string[]? PublicInfoGroups { get; set; }

        [DataMember]
        [ConverterIgnore]
        [LongString]
        public string? RemoteMyPhoneUriHost { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? ReceiveInfo { get; set; }

        [DataMember]
        [ConverterIgnore]
        public XPeer[]? ReceiveExtensions { get; set; }

        [DataMember]
        [ConverterIgnore]
        [LongString]
        public string? RemotePBXPreffix { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? TunnelEnabled { get; set; }

        /// <summary>
        /// The address and the port are validated independently. IpAddressOrDomainName accepts
        /// either form, and TunnelRemotePort is checked only by Port.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        [IpAddressOrDomainName]
        public string? TunnelRemoteAddr { get; set; }

        [DataMember]
        [ConverterIgnore]
        [Port]
        public int? TunnelRemotePort { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? IsWebmeetingBridge { get; set; }

        [DataMember]
        [ConverterIgnore]
        public bool? DisableVideo { get; set; }

        [DataMember]
        [ShortString]
        [ConverterIgnore]
        public string? CertificateName { get; set; }

        /// <summary>
        /// This is the only member marked AuditIgnore. It is also the only string bounded by
        /// MaxStringSize rather than ShortString or LongString, which lets it hold a far larger
        /// text body.
        /// </summary>
        [DataMember]
        [AuditIgnore]
        [MaxStringSize(131072)]
        [ConverterIgnore]
        public string? Certificate { get; set; }

        [DataMember]
        [ConverterIgnore]
        [MaxLength(100)]
        public XEmergencyGeoTrunkLocation[]? EmergencyGeoLocations { get; set; }
    }
}
