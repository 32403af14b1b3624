/*
 * Pairs the auto-update switch with its schedule, reusing the XBackupSchedule shape from the
 * backups models.
 */
using System.Runtime.Serialization;
using XAPI.Models.Backups;

namespace XAPI.Models.Updates
{
    [DataContract(Name = "UpdateSettings")]
    public class XUpdateSettings
    {
        [DataMember]
        public bool? AutoUpdateEnabled { get; set; }

        [DataMember]
        public XBackupSchedule? Schedule { get; set; }
    }
}
