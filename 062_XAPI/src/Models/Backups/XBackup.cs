/*
 * Describes one stored backup, keyed by its file name, with its size, download link and creation
 * time. Both strings default to empty and the time defaults to the current UTC moment.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "Backup")]
    public class XBackup
    {
        [Key]
        [DataMember]
        public string FileName { get; set; } = string.Empty;
        [DataMember]
        public long Size { get; set; }
        [DataMember]
        public string DownloadLink { get; set; } = string.Empty;
        [DataMember]
        public DateTimeOffset CreationTime { get; set; } = DateTimeOffset.UtcNow;
    }
}
