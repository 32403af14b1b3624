/*
 * Extra facts about one backup: whether it is encrypted, its footprint, and a version string that
 * defaults to empty.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupExtras")]
    public class XBackupExtras
    {
        [DataMember]
        public bool IsEncrypted { get; set; }
        [DataMember]
        public long Footprint { get; set; }
        [DataMember]
        public string Version { get; set; } = string.Empty;
    }
}
