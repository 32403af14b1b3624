/*
 * Holds fixed string values for backup and restore: upper-case setting keys for schedules, files,
 * history count and content flags, a date-time format, PascalCase trigger names and a data root
 * key.
 */
namespace _BRIVOLIA.BackupRestore.Helpers;

/// <summary>
/// The fields are static readonly rather than const, so their values are read at run time and
/// cannot serve as switch case labels or attribute arguments.
/// </summary>
public static class BackupRestoreConsts
{
    public static readonly string BackupSchedule = "BACKUP_SCHEDULE";
    public static readonly string BackupFile = "BACKUP_FILENAME";
    public static readonly string BackupHistoryCount = "BACKUP_HISTORY_COUNT";    // number of backups to keep when purging
    public static readonly string BackupVoicemails = "BACKUP_VOICEMAILS";
    public static readonly string BackupRecordings = "BACKUP_RECORDINGS";
    public static readonly string BackupCallHistory = "BACKUP_CALLHISTORY";
    public static readonly string BackupPhoneFirmwares = "BACKUP_PHONE_FIRMWARES";
    public static readonly string BackupPrompts = "BACKUP_PROMPTS";

    public static readonly string RestoreSchedule = "RESTORE_SCHEDULE";
    public static readonly string RestoreFile = "RESTORE_FILE";
    public static readonly string RestoreFileNow = "RESTORE_NOW";     // Use for passing a full filename/path for immediate restore.  Used for Quick Restore feature.
    public static readonly string ConvertOldCallHistory = "CONVERT_OLD_CALLHISTORY_STARTAT";

    /// <summary>
    /// HH is the 24-hour clock, so 2 PM is written as 14, and yyyy always gives four year digits.
    /// </summary>
    public static readonly string ConvertOldCallHistoryFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Each Now name pairs with the plain trigger name above it.
    /// </summary>
    public static readonly string BackupTrigger = "BackupTrigger";
    public static readonly string BackupTriggerNow = "BackupTriggerNow";
    public static readonly string RestoreTrigger = "RestoreTrigger";
    public static readonly string RestoreTriggerNow = "RestoreTriggerNow";

    public static readonly string DataRoot = "ROOT";
}
