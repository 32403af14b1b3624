/*
 * Restore schedule settings with an optional encryption flag and password; the nullable members
 * let a request leave them unset.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "RestoreSettings")]
    public class XRestoreSettings
    {
        [DataMember]
        public bool? ScheduleEnabled { get; set; }
        [DataMember]
        public XBackupSchedule Schedule { get; set; }
        [DataMember]
        public bool? EncryptBackup { get; set; }
        [DataMember]
        [AlphaNumericPassword]
        public ConcealedPassword? EncryptBackupPassword { get; set; }
    }
}
