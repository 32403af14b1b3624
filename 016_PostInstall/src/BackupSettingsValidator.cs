/*
 * Decides whether a backup's version can be restored. The version must not be missing unless the
 * caller allows that, must be at least 15.5, and must not be newer than the running application's
 * file version. Each failure returns an Invalid result with a message code and all three versions.
 */
using System;
using PostInstall.Services.BackupSettingsValidation;

// ReSharper disable once CheckNamespace
namespace PostInstall;

internal sealed class BackupSettingsValidator : IBackupSettingsValidator
{
    private static Version MinimalBackupVersion { get; } = new(15, 5);

    public ValidationResult Validate(Version? backupVersion, bool canBeNull)
    {
        var applicationVersion = GenericUtilsNet.StaticVersion.FileVersion;
        var minimalBackupVersion = MinimalBackupVersion;

        if (backupVersion == null)
        {
            if (!canBeNull)
            {
                return new ValidationResult.Invalid(
                    "OLD_BACKUP_VERSION",
                    backupVersion: null,
                    applicationVersion: applicationVersion,
                    minimalBackupVersion: minimalBackupVersion);
            }

            return new ValidationResult.Valid();
        }

        // Version compares component by component, with undefined parts counting lowest, so 15.4
        // fails here while 15.5 and 15.5.0 both pass.
        if (backupVersion < minimalBackupVersion)
        {
            return
                new ValidationResult.Invalid(
                    "OLD_BACKUP_VERSION",
                    backupVersion,
                    applicationVersion: applicationVersion,
                    minimalBackupVersion: minimalBackupVersion);
        }

        if (backupVersion > applicationVersion)
        {
            return new ValidationResult.Invalid(
                "BACKUP_VERSION_NEWER_PBX_VERSION",
                backupVersion,
                applicationVersion: applicationVersion,
                minimalBackupVersion: minimalBackupVersion);
        }

        return new ValidationResult.Valid();
    }
}
