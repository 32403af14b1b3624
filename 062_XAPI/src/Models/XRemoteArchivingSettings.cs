using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    /// <summary>
    /// The remote archiving settings DTO
    /// </summary>
    [DataContract(Name = "RemoteArchivingSettings")]
    public record XRemoteArchivingSettings
    {
        /// <summary>
        /// Record ID
        /// </summary>
        [DataMember]
        public int? Id { get; set; }

        /// <summary>
        /// Location settings
        /// </summary>
        [DataMember]
        public XLocationSettings? Location { get; init; }

        /// <summary>
        /// Backups
        /// </summary>
        [DataMember]
        public XArchiveSubsystem? Backups { get; init; }

        /// <summary>
        /// Recordings
        /// </summary>
        [DataMember]
        public XArchiveSubsystem? Recordings { get; init; }

        /// <summary>
        /// Voicemails
        /// </summary>
        [DataMember]
        public XArchiveSubsystem? Voicemails { get; init; }

        /// <summary>
        /// Faxes
        /// </summary>
        [DataMember]
        public XArchiveSubsystem? Faxes { get; init; }

        /// <summary>
        /// Chats
        /// </summary>
        [DataMember]
        public XArchiveSubsystem? Chats { get; init; }
    }
}
