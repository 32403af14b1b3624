/*
 * Lists what a backup includes and how it is packed, as nullable flags so a request may leave any
 * choice unset, plus an optional encryption password.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupContents")]
    public class XBackupContents
    {
        [DataMember]
        public bool? License { get; set; }
        [DataMember]
        public bool? FQDN { get; set; }
        [DataMember]
        public bool? Prompts { get; set; }
        [DataMember]
        public bool? VoiceMails { get; set; }
        [DataMember]
        public bool? Recordings { get; set; }
        [DataMember]
        public bool? CallHistory { get; set; }
        [DataMember]
        public bool? PhoneProvisioning { get; set; }
        [DataMember]
        public bool? EncryptBackup { get; set; }
        [DataMember]
        public bool? DisableBackupCompression { get; set; }
        /// <summary>
        /// Nullable, so a request can carry the encryption flag without a password; when one is
        /// present it must pass the AlphaNumericPassword check.
        /// </summary>
        [DataMember]
        [AlphaNumericPassword]
        public ConcealedPassword? EncryptBackupPassword { get; set; }
    }
}
