/*
 * Scheduled backup settings: whether the schedule runs, the schedule itself, what each backup
 * contains, and a rotation count that must be between 1 and 30 when given.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupSettings")]
    public class XBackupSettings
    {
        [DataMember]
        public bool? ScheduleEnabled { get; set; }
        [DataMember]
        public XBackupSchedule Schedule { get; set; }
        [DataMember]
        public XBackupContents Contents { get; set; }
        [DataMember]
        [Range(1, 30)]
        public int? Rotation { get; set; }
    }
}
