// Stand-in for the configuration object model: IPhoneSystem members of area Parameters (see PhoneSystem.Parameters.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    Parameter GetParameterByName(string name);

    Parameter[] GetParameters();

    string GetParameterValue(string name);

    string GetRequiredParameterValue(string name);

    bool SetParameter(string name, string value, IOMTransaction transaction = null);

    bool SetParameter(string name, string value, ParameterType type, string description = null, IOMTransaction transaction = null);

    bool DeleteParameter(string name, IOMSnapshot deleter = null);

    bool NotifyParameterUpdate(string name, string value = null);

    /// <summary>The installation's parameters, shared by its instances.</summary>
    GlobalParameters GetGlobalParams();
    /// <summary>A new (unsaved) parameter.</summary>
    Parameter CreateParameter();

    /// <summary>When backups run (BACKUP_SCHEDULE); null or empty when none are scheduled.</summary>
    string GetBackupSchedule();

    /// <summary>Sets when backups run (BACKUP_SCHEDULE).</summary>
    void SetBackupSchedule(string schedule);

    /// <summary>When the scheduled restore runs (RESTORE_SCHEDULE); null or empty when none is scheduled.</summary>
    string GetBackupRestoreSchedule();

    void SetBackupRestoreSchedule(string schedule);

    /// <summary>Removes the scheduled restore.</summary>
    void DeleteBackupRestoreSchedule();

    /// <summary>The backup file the scheduled restore takes (RESTORE_FILE).</summary>
    void SetBackupRestoreFile(string fileName);

    /// <summary>The phones' provisioning folder: PROVISIONING_FOLDER_ROOT with PROVISIONING_FOLDER under it.</summary>
    string GetProvisioningFolder();

    /// <summary>A new (unsaved) audio feed.</summary>
    AudioFeed CreateAudioFeed();
}
