/*
 * Holds the parameter and job-data key names shared by the service's triggers and both jobs, plus
 * GetPassword, which both jobs use for the backup password.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace BackupRestoreSchedule;

internal static class Consts
{
	/// <summary>
	/// Returns the stored password only while the enable parameter is exactly "1"; otherwise it
	/// returns empty, which RestoreJob treats as no password.
	/// </summary>
	public static string GetPassword(IPhoneSystem root)
	{
		string? pwd = root.GetParameterValue(ParameterDefinitions.PsBackupEncryptPassword.Name);
		if (root.GetParameterValue(ParameterDefinitions.PsBackupEncryptEnabled.Name) != "1")
		{
			pwd = string.Empty;
		}

		return pwd;
	}

	public static readonly string RepositoryPath = "INST_BACKUP_REPOSITORY";
	public static readonly string RepositoryUser = "INST_BACKUP_REPOSITORY_USER";
	public static readonly string RepositoryPassword = "INST_BACKUP_REPOSITORY_PASS";
	public static readonly string BackupTrigger = "BackupTrigger";
	public static readonly string RestoreTrigger = "RestoreTrigger";
	public static readonly string RestoreTriggerNow = "RestoreTriggerNow";
	public static readonly string RestoreFilename = "RestoreFilename";
	/// <summary>
	/// The string differs from the field name, but both sides read it through this field, so they
	/// agree.
	/// </summary>
	public static readonly string JobScheduled = "RestoreScheduled";
	public static readonly string RestoreFailoverMode = "RESTORE_FAILOVER_MODE";
	public static readonly string IsSingleParam = "INST_ALLOW_MODIFY";
}
