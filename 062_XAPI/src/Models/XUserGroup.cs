/*
 * Carries a user group's number, name, type, tags, rights and transcription mode as a record
 * exchanged through the API; it inherits from XSnapshot and implements IPeerIdentity.
 */
using _BRIVOLIA.AuditLog;
using SOLLAVEX.Configuration.Templates;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "UserGroup")]
    public record XUserGroup
      : XSnapshot,
        IPeerIdentity
    {
        [DataMember]
        public int? GroupId { get; init; }

        [DataMember]
        [ShortString]
        public string? Number { get; init; }

        [DataMember]
        [AuditIgnore]
        public string? MemberName { get; init; }

        [DataMember]
        [ShortString]
        [Audit]
        public string? Name { get; init; }

        /// <summary>
        /// Type, Tags and Rights have setters, so they can change after construction. The init-only
        /// members are fixed once the record is built or copied with a with expression.
        /// </summary>
        [DataMember]
        public XPeerType? Type { get; set; }

        [DataMember]
        public XUserTag[]? Tags { get; set; }

        [DataMember]
        public XRights? Rights { get; set; }

        [DataMember]
        public XRights? GroupRights { get; init; }

        [DataMember]
        public bool? CanDelete { get; init; }

        [DataMember]
        [ConverterIgnore]
        public XTranscriptionType? TranscriptionMode { get; init; }
    }
}
