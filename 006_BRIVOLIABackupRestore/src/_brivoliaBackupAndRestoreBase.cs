/*
 * Holds the inputs shared by backup and restore runs: the phone system, the call-history, chat and
 * config databases, the folder set, tenant name, license, mail, general and encryption settings.
 * Every guarded setter throws while IsWorking is true, so a run sees one fixed set of inputs.
 */
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using _BRIVOLIA.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore
{
    public class _brivoliaBackupAndRestoreBase : TasksProcessor
    {
        private IPhoneSystem _phoneSystem;

        private IDbOperationAsync _dbCallHistory;
        private IDbOperationAsync _dbMyPhone;
        private IDbOperationAsync _dbConfig;
        private BackupFolders _folders = new BackupFolders();
        private string _tenantName = "";
        /// <summary>
        /// Created once for the object's lifetime; SetPassword changes it in place, and
        /// EncryptionEnabled decides whether it is used.
        /// </summary>
        internal EncryptionSettings EncryptionSettings { get; } = new EncryptionSettings();
        public LicenseInformation License { get; protected set; } = new LicenseInformation();
        public MailSettings MailSettings { get; protected set; } = new MailSettings();
        public GeneralSettings GeneralSettings { get; protected set; } = new GeneralSettings();

        public _brivoliaBackupAndRestoreBase(ILogger logger) : base(logger)
        {

        }

        public override void CheckParameters()
        {
            base.CheckParameters();
        }

        public string TenantName
        {
            get => _tenantName;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _tenantName = value;
            }
        }

        public IPhoneSystem PhoneSystemRoot
        {
            // Falls back to the global PhoneSystem.Root whenever nothing was assigned, and
            // assigning null restores that fallback.
            get => _phoneSystem ?? SOLLAVEX.Configuration.PhoneSystem.Root;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _phoneSystem = value;
            }
        }

        /// <summary>
        /// Sets CLEANUP_COMPLETE and then deletes it; any exception is logged and swallowed, so
        /// callers never see an error.
        /// </summary>
        public void WaitForCleanup()
        {
            try
            {
                PhoneSystemRoot.SetParameter("CLEANUP_COMPLETE", "1");
                PhoneSystemRoot.DeleteParameter("CLEANUP_COMPLETE");
            }
            catch (Exception ex) { Log.LogException(ex); }
        }

        public IDbOperationAsync DbCallHistory
        {
            get => _dbCallHistory;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _dbCallHistory = value;
            }
        }
        public IDbOperationAsync DbMyPhone
        {
            get => _dbMyPhone;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _dbMyPhone = value;
            }
        }

        public IDbOperationAsync DbConfig
        {
            get => _dbConfig;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _dbConfig = value;
            }
        }

        public BackupFolders Folders
        {
            get => _folders;
            set
            {
                if (IsWorking)
                    throw new InvalidOperationException("Cannot change parameter while processing");
                _folders = value;
            }
        }

        /// <summary>
        /// Recomputed on every read from the instance app-data path.
        /// </summary>
        public static string TempFolder => Path.Combine(PathUtils.GetAppDataInstancePath(), "Temp");

        /// <summary>
        /// Read by the backup both when writing the header footprint and when wrapping each entry
        /// in an encrypting stream.
        /// </summary>
        public bool EncryptionEnabled { get; set; } = false;

        public void SetPassword(string pass)
        {
            EncryptionSettings.SetPassword(pass);
        }
    }
}
