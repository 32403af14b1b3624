/*
 * Names the update entries to install, along with a key. Entries starts as an empty array, and
 * [MaxLength(100)] rejects more than 100 GUIDs.
 */
using _BRIVOLIA.AuditLog;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models.Updates
{
    [DataContract(Name = "InstallUpdates")]
    public class XInstallUpdates
    {
        [DataMember]
        [Required]
        public Guid Key { get; set; }

        [DataMember]
        [Required]
        [MaxLength(100)]
        public Guid[] Entries { get; set; } = [];
    }
}
