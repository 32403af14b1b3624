using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    /// <summary>
    /// The archive subsystem DTO
    /// </summary>
    [DataContract(Name = "ArchiveSubsystem")]
    public record XArchiveSubsystem
    {
        /// <summary>
        /// Enabled
        /// </summary>
        [DataMember]
        public bool? Enabled { get; init; }

        /// <summary>
        /// Folder
        /// </summary>
        [DataMember, NotEmptyString, LongString]
        public string? Folder { get; init; }

        /// <summary>
        /// Schedule days
        /// </summary>
        [DataMember, Range(0, 30)]
        public int? ScheduleDays { get; init; }

        /// <summary>
        /// Is archiving subsystem active
        /// </summary>
        [DataMember]
        public bool? Archiving { get; init; }
    }
}
