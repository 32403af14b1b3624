/*
 * Describes a music playlist serialized as Playlist, keyed by its required Name, with playback
 * options and a StringList-bounded list of file names.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    using XAPI.Validators;

    [DataContract(Name = "Playlist")]
    public class XPlaylist
    {
        /// <summary>
        /// Key makes Name the entity key, and Required rejects null or empty values.
        /// </summary>
        [DataMember]
        [LongString]
        [Required]
        [Key]
        public string? Name
        {
            get;
            set;
        }

        [DataMember]
        [LongString]
        public string? RepositoryPath
        {
            get;
            set;
        }

        [DataMember]
        [LongString]
        public string? PromptName
        {
            get;
            set;
        }

        [DataMember]
        public bool? Shuffle
        {
            get;
            set;
        }

        [DataMember]
        public bool? AutoGain
        {
            get;
            set;
        }

        /// <summary>
        /// Range is inclusive, so 0 and 100 both pass, and a null value also passes because Range
        /// skips null.
        /// </summary>
        [Range(0, 100)]
        [DataMember]
        public int? MaxVolumePercent
        {
            get;
            set;
        }

        [DataMember]
        [StringList(100, 255)]
        public string[]? Files
        {
            get;
            set;
        }
    }
}
