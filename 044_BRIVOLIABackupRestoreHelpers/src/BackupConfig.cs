namespace _BRIVOLIA.BackupRestore.Helpers
{
    /// <summary>
    /// Contains the configuration settings that control a backup.
    /// </summary>
    public class BackupConfig
    {
        /// <summary>
        /// Creates a new instance of the <see cref="BackupConfig"/> class.
        /// </summary>
        public BackupConfig()
        {
            License = true;
            FqdnAndCerts = true;
        }

        /// <summary>
        /// True to include voicemail(s) in the backup, false to exclude them.
        /// </summary>
        public bool Voicemails { get; set; }

        /// <summary>
        /// True to include call recordings in the backup, false to exclude them.
        /// </summary>
        public bool Recordings { get; set; }

        /// <summary>
        /// True to include call history in the backup, false to exclude it.
        /// </summary>
        public bool CallHistory { get; set; }

        /// <summary>
        /// True to include model specific firmware in the backup, false to exclude it.
        /// </summary>
        public bool PhoneFirmwares { get; set; }

        /// <summary>
        /// True to include prompts in the backup, false to exclude them.
        /// </summary>
        public bool Prompts { get; set; }

        /// <summary>
        /// True to include the license file in the backup, false to exclude it.
        /// </summary>
        public bool License { get; set; }

        /// <summary>
        /// True to include the FQDN and certificates in the backup, false to exclude them.
        /// </summary>
        public bool FqdnAndCerts { get; set; }

        /// <summary>
        /// If not empty or null then backups will be encrypted with this password.  Otherwise backups will be unencrypted. 
        /// </summary>
        public string? Password { get; set; }
    }
}
