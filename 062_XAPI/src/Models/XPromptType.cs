/*
 * Whether a prompt names a single file or a playlist.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "PromptType")]
    public enum XPromptType
    {
        [EnumMember]
        File,
        [EnumMember]
        Playlist
    }
}
