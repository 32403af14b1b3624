/*
 * Describes the outcome of validating an uploaded backup. It holds the validity, an error key with
 * its parameters, and the minimal backup version, current backup version and PBX version for
 * comparison.
 */
using System.ComponentModel.DataAnnotations;
using PostInstall;

namespace PbxWebConfigTool
{
    public sealed class BackupUploadingResult
    {
        [Required]
        public required bool IsValid { get; init; }

        public required string? ErrorMessage { get; init; }

        public required object? ErrorParams { get; init; }

        public required string MinimalBackupVersion { get; set; }

        public required string CurrentBackupVersion { get; set; }

        public required string PbxVersion { get; set; }

        /// <summary>
        /// Returns the generic invalid-backup outcome. The error is the resource key name produced
        /// by nameof, not the localized text, and all three version strings are empty.
        /// </summary>
        public static BackupUploadingResult Failed()
            => new()
            {
                IsValid = false,
                ErrorMessage = nameof(Strings.INVALID_BACKUP_FILE),
                ErrorParams = null,
                MinimalBackupVersion = string.Empty,
                CurrentBackupVersion = string.Empty,
                PbxVersion = string.Empty,
            };
    }
}
