// Stand-in for the configuration object model: system parameters by name.
using SOLLAVEX.Configuration.Exceptions;

namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public Parameter GetParameterByName(string name) =>
        Store.Query<Parameter>(this, p => (string)p["Name"] == name).FirstOrDefault();

    public Parameter[] GetParameters() => GetAll<Parameter>();

    /// <summary>The value; null when the parameter does not exist.</summary>
    public string GetParameterValue(string name) => GetParameterByName(name)?.Value;

    /// <summary>The value; throws when the parameter does not exist.</summary>
    public string GetRequiredParameterValue(string name) =>
        GetParameterValue(name) ?? throw new PhoneSystemException($"Required parameter {name} is not set");

    /// <summary>Sets the value, making the parameter (as Text) when missing; with a transaction, written at its commit.</summary>
    public bool SetParameter(string name, string value, IOMTransaction transaction = null) =>
        SetParameter(name, value, ParameterType.Text, null, transaction);

    public bool SetParameter(string name, string value, ParameterType type, string description = null, IOMTransaction transaction = null)
    {
        var parameter = GetParameterByName(name);
        if (parameter == null)
        {
            parameter = New<Parameter>();
            parameter.Name = name;
            parameter.Type = type;
            parameter.Description = description ?? "";
        }
        else if (parameter.Value == value)
            return false;
        parameter.Value = value;
        if (transaction != null)
            transaction.AppendUpdate(parameter);
        else
            parameter.Save();
        return true;
    }

    /// <summary>Deletes the parameter (with <paramref name="deleter"/>: as part of its transaction or save); false when it does not exist.</summary>
    public bool DeleteParameter(string name, IOMSnapshot deleter = null)
    {
        var parameter = GetParameterByName(name);
        if (parameter == null) return false;
        if (deleter is IOMTransaction transaction)
            transaction.AppendDelete(parameter);
        else if (deleter is OMObject owner)
            owner.DeleteOnSave([parameter]);
        else
            parameter.Delete();
        return true;
    }

    public GlobalParameters GetGlobalParams() =>
        new(GetAll<GlobalParameter>().GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.Last().Value));

    /// <summary>Tells the listeners of this process that the parameter changed, without storing it (no value: its current one).</summary>
    /// <summary>Tells the listeners of this process that the parameter changed, without storing it.</summary>
    public bool NotifyParameterUpdate(string name, string value = null)
    {
        var parameter = GetParameterByName(name) ?? New<Parameter>();
        parameter.Name = name;
        if (value != null || parameter.ID == 0)
            parameter.Value = value;
        parameter.Value = value ?? parameter.Value;
        Notify(UpdateOperation.Updated, new NotificationEventArgs
        {
            EntityName = parameter.EntityName, RecID = parameter.ID, Operation = UpdateOperation.Updated, ConfObject = parameter
        });
        return true;
    }

    public Parameter CreateParameter() => New<Parameter>();

    public string GetBackupSchedule() => GetParameterValue("BACKUP_SCHEDULE");

    public void SetBackupSchedule(string schedule) => SetParameter("BACKUP_SCHEDULE", schedule);

    public string GetBackupRestoreSchedule() => GetParameterValue("RESTORE_SCHEDULE");

    public void SetBackupRestoreSchedule(string schedule) => SetParameter("RESTORE_SCHEDULE", schedule);

    public void DeleteBackupRestoreSchedule()
    {
        if (GetParameterByName("RESTORE_SCHEDULE") is { } parameter) parameter.Delete();
    }

    public void SetBackupRestoreFile(string fileName) => SetParameter("RESTORE_FILE", fileName);

    public string GetProvisioningFolder() =>
        Path.Combine(GetParameterValue("PROVISIONING_FOLDER_ROOT") ?? string.Empty, GetParameterValue("PROVISIONING_FOLDER") ?? string.Empty);

    public AudioFeed CreateAudioFeed() => New<AudioFeed>();
}
