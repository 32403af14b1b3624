/*
 * Validates a backup's Version; when callers leave canBeNull out, it is false.
 */
using System;

namespace PostInstall.Services.BackupSettingsValidation;

public interface IBackupSettingsValidator {
	ValidationResult Validate(Version backupVersion, bool canBeNull = false);
}
