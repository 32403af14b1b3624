/*
 * Backup repository settings, which hold only a location settings object.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupRepositorySettings")]
    public class XBackupRepositorySettings
    {
        [DataMember]
        public XLocationSettings Location { get; set; }
    }
}
