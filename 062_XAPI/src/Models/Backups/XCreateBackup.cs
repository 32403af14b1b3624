/*
 * Request body for creating a backup: a required name, plus contents flags that default to a new
 * contents object with every flag unset.
 */
using _BRIVOLIA.ExtensionUtils.Validators;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "CreateBackup")]
    public class XCreateBackup
    {
        [DataMember]
        [Required]
        [Printable(50)]
        [BackupName]
        public string Name { get; set; } = string.Empty;

        [DataMember]
        public XBackupContents Contents { get; set; } = new XBackupContents();

        /// <summary>
        /// Returns the name, so string formatting of the request shows the backup name.
        /// </summary>
        public override string ToString() => Name;
    }
}
