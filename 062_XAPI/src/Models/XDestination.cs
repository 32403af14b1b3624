/*
 * Describes a call destination as a record that implements IPeerIdentity, serialized as
 * Destination.
 */
using System.Runtime.Serialization;

using SOLLAVEX.Configuration;

using _BRIVOLIA.AuditLog;

namespace XAPI.Models
{
    [DataContract(Name = "Destination")]
    public record XDestination : IPeerIdentity
    {
        [DataMember]
        [Validators.ShortString]
        public string? External { get; set; }

        [DataMember]
        [Validators.ShortString]
        public string? Number { get; set; }

        /// <summary>
        /// To is the only required member, and External and Number may be null.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public DestinationType? To { get; set; }

        /// <summary>
        /// Name is marked AuditIgnore, unlike the other members.
        /// </summary>
        [DataMember, AuditIgnore]
        public string? Name { get; set; }

        [DataMember]
        public XPeerType? Type { get; set; }

        [DataMember]
        public XUserTag[]? Tags { get; set; }
    }
}
