/*
 * Describes the result of a backup check as either Valid or Invalid. Invalid carries an error code
 * and the three versions involved.
 */
using System;

namespace PostInstall.Services.BackupSettingsValidation;

public abstract class ValidationResult
{
    /// <summary>
    /// Because the constructor is private, only the nested Valid and Invalid classes can derive
    /// from this type.
    /// </summary>
    private ValidationResult()
    { }

    public sealed class Valid : ValidationResult
    {
        internal Valid()
        { }

        /// <summary>
        /// A valid result has no message to show.
        /// </summary>
        public override string ToString() => string.Empty;
    }

    public sealed class Invalid : ValidationResult
    {
        public string ErrorCode { get; }
        public Version CurrentBackupVersion { get; }
        public Version PbxVersion { get; }
        public Version MinimalAllowedBackupVersion { get; }

        internal Invalid(
            string errorCode,
            Version backupVersion,
            Version applicationVersion,
            Version minimalBackupVersion)
        {
            ErrorCode = errorCode;
            CurrentBackupVersion = backupVersion;
            PbxVersion = applicationVersion;
            MinimalAllowedBackupVersion = minimalBackupVersion;
        }

        /// <summary>
        /// The message is looked up by ErrorCode through Strings.Get, which is also given this
        /// result.
        /// </summary>
        public override string ToString() => Strings.Get(ErrorCode, this);
    }
}
