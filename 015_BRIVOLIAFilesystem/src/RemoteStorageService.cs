/*
 * Reads and writes the per-subsystem remote-archiving settings, which are kept as phone-system
 * parameters, and does remote file work for one subsystem. The static helpers build each parameter
 * name from the subsystem enum name and treat BACKUP specially: its enable state and schedule come
 * from the backup schedule and the rotation-count setting. An instance binds one subsystem to the
 * LocationSettings read in its constructor. Each file operation asks the filesystem factory for a
 * filesystem built from those settings, resolves the subsystem folder under Location.ActualPath,
 * and then works on folders and files there. OpenFolderAsync is the shared entry point that the
 * synchronous OpenFile and the path-based DeleteFile build on.
 */
using _BRIVOLIA.Filesystem.GoogleBuckets;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Filesystem;

public class RemoteStorageService : IRemoteStorageService
{
    #region Fields and initialization

    IPhoneSystem _phoneSystem;
    private IFilesystemFactory _filesystemFactory;
    private RemoteStorageSubsystem _subsystem;
    private ILogger<RemoteStorageService> _logger;

    public RemoteStorageService(IPhoneSystem PhoneSystem, IFilesystemFactory FilesystemFactory,
        RemoteStorageSubsystem Subsystem, ILogger<RemoteStorageService> Logger)
    {
        _phoneSystem = PhoneSystem;
        _filesystemFactory = FilesystemFactory;
        _subsystem = Subsystem;
        _logger = Logger;
        // Location settings are read once here. Enabled, Type, JsonBucket, IsConfigured and every
        // filesystem this instance creates all use this same LocationSettings object.
        Location = LocationSettings.Read(_phoneSystem, false);
    }

    #endregion

    #region Static properties access

    /// <summary>
    /// Provides access to subsystem's enable parameter's name
    /// </summary>
    /// <param name="subsystem">subsystem to retrieve name for</param>
    public static string GetSubsystemEnableParam(RemoteStorageSubsystem subsystem)
    {
        // The enum name forms the prefix, so BACKUP gives "BACKUP_REMOTE_ENABLE". The folder and
        // status names below follow the same pattern, with "_REMOTE_FOLDER" and "_ARCHIVING".
        return $"{subsystem}_REMOTE_ENABLE";
    }

    /// <summary>
    /// Provides access to subsystem's folder parameter's name
    /// </summary>
    /// <param name="subsystem">subsystem to retrieve name for</param>
    public static string GetSubsystemFolderParam(RemoteStorageSubsystem subsystem)
    {
        return $"{subsystem}_REMOTE_FOLDER";
    }

    /// <summary>
    /// Provides access to subsystem's status parameter's name
    /// </summary>
    /// <param name="subsystem">subsystem to retrieve name for</param>
    public static string GetSubsystemStatusParam(RemoteStorageSubsystem subsystem)
    {
        return $"{subsystem}_ARCHIVING";
    }

    /// <summary>
    /// Provides access to subsystem's schedule parameter's name
    /// </summary>
    /// <param name="subsystem">subsystem to retrieve name for</param>
    public static string GetSubsystemScheduleParam(RemoteStorageSubsystem subsystem)
    {
        // BACKUP has no schedule parameter of its own; its schedule is the backup rotation count
        // parameter, so GetSchedule and SetSchedule for BACKUP read and write that count. Every
        // other subsystem uses "<name>_REMOTE_SCHEDULE".
        if (subsystem == RemoteStorageSubsystem.BACKUP)
            return ParameterDefinitions.PsBackupBackupRotationCount.Name;
        else
            return $"{subsystem}_REMOTE_SCHEDULE";
    }

    /// <summary>
    /// Checks is the given subsystem is enabled
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to check</param>
    public static bool IsEnabled(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem)
    {
        // For BACKUP, enabled means LocationSettings reports a backup schedule. Other subsystems
        // are enabled only when the parameter is exactly "1"; a missing parameter or any other
        // text counts as disabled.
        if (subsystem == RemoteStorageSubsystem.BACKUP)
            return LocationSettings.IsBackupScheduled(phoneSystem);
        else
            return (phoneSystem.GetParameterValue(GetSubsystemEnableParam(subsystem)) == "1");
    }

    /// <summary>
    /// Enables or disables the given subsystem
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to update</param>
    /// <param name="enabled">Enable or disable?</param>
    /// <param name="tran">Transaction</param>
    public static void SetEnabled(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem, bool enabled, IOMTransaction tran)
    {
        // Non-backup subsystems store "1" or "0" inside the given transaction. For BACKUP,
        // enabling does nothing here, and disabling deletes the backup schedule.
        if (subsystem != RemoteStorageSubsystem.BACKUP)
            phoneSystem.SetParameter(GetSubsystemEnableParam(subsystem), enabled ? "1" : "0", tran);
        else
            if (!enabled)
            LocationSettings.DeleteBackupSchedule(phoneSystem);
    }

    /// <summary>
    /// Reads a subsystem\'s remote folder
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to access</param>
    public static string GetFolder(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem)
    {
        return phoneSystem.GetParameterValue(GetSubsystemFolderParam(subsystem));
    }

    /// <summary>
    /// Sets a subsystem\'s remote folder
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to access</param>
    /// <param name="folder">Folder to store files to</param>
    /// <param name="tran">Transaction</param>
    public static void SetFolder(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem, string folder, IOMTransaction tran)
    {
        // A null folder removes the folder parameter instead of storing a value. Any other value,
        // an empty string included, is stored as given.
        if (folder == null)
        {
            if (tran == null)
                phoneSystem.DeleteParameter(GetSubsystemFolderParam(subsystem), null);
            else if (phoneSystem.GetParameterByName(GetSubsystemFolderParam(subsystem)) is { } parameter)
                tran.AppendDelete(parameter);
        }
        else
            phoneSystem.SetParameter(GetSubsystemFolderParam(subsystem), folder, tran);
    }

    /// <summary>
    /// Reads or calculates a subsystem\'s schedule
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to access</param>
    /// <param name="daysDefault">Default number of days to archive (for CDR only)</param>
    public static int? GetSchedule(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem, int? daysDefault)
    {
        // Falls back to daysDefault when the parameter is missing or is not an integer. For
        // example, "30" returns 30, while "abc" returns daysDefault, which may itself be null.
        if (int.TryParse(phoneSystem.GetParameterValue(GetSubsystemScheduleParam(subsystem)), out int days))
            return days;
        else
            return daysDefault;
    }

    /// <summary>
    /// Sets a subsystem\'s schedule
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to access</param>
    /// <param name="days">Number of days to archive</param>
    /// <param name="tran">Transaction</param>
    public static void SetSchedule(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem, int days, IOMTransaction tran)
    {
        // The value is written as plain decimal text, which is the form GetSchedule parses back.
        phoneSystem.SetParameter(GetSubsystemScheduleParam(subsystem), days.ToString(), tran);
    }

    /// <summary>
    /// Returns true if the given subsystem is archiving now
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to check</param>
    /// <returns>Archiving now</returns>
    public static bool IsArchiving(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem)
    {
        // Only the exact value "1" means archiving is running; the instance Archiving property
        // reads through this helper.
        return phoneSystem.GetParameterValue(GetSubsystemStatusParam(subsystem)) == "1";
    }

    /// <summary>
    /// Indicates if the given subsystem is archiving now or not
    /// </summary>
    /// <param name="phoneSystem">BRIVOLIA Phone System</param>
    /// <param name="subsystem">Subsystem to check</param>
    /// <param name="value">Value of the archiving status</param>
    public static void SetArchiving(IPhoneSystem phoneSystem, RemoteStorageSubsystem subsystem, bool value)
    {
        // This is written without a transaction argument, unlike the enable, folder and schedule
        // setters. The Archiving property setter writes the same "1"/"0" value.
        phoneSystem.SetParameter(GetSubsystemStatusParam(subsystem), value ? "1" : "0");
    }

    #endregion

    #region Instance properties access

    /// <summary>
    /// Provides access to subsystem's remote folder
    /// </summary>
    private string SubsystemFolder
    {
        // The value is reread from the phone system on every access, so a folder set through
        // SetFolder is seen by later operations on this instance.
        get { return _phoneSystem.GetParameterValue(GetSubsystemFolderParam(_subsystem)); }
    }

    #endregion

    #region LocationSettings

    private readonly LocationSettings Location;

    /// <summary>
    /// True if remote storage is enabled
    /// </summary>
    public bool Enabled
    {
        get
        {
            // Any filesystem type other than Local counts as remote storage; this property
            // does not consult the per-subsystem enable parameter.
            return Location.GetFileSystemType() != FileSystemType.Local;
        }
    }

    /// <summary>
    /// Remote storage filesystem type
    /// </summary>
    public FileSystemType Type
    {
        get { return Location.GetFileSystemType(); }
    }

    #endregion

    #region Google Bucket

    public string JsonBucket
    {
        get
        {
            // GbJson holds base64 text, which is decoded as UTF-8 JSON only for Google bucket
            // storage. Other types give an empty string, and malformed base64 makes
            // Convert.FromBase64String throw FormatException.
            if (Type == FileSystemType.GoogleBucket)
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Location.GbJson));
            return "";
        }
    }
    #endregion

    #region Archiving status

    /// <summary>
    /// True if archiving is active
    /// </summary>
    public bool Archiving
    {
        get { return IsArchiving(_phoneSystem, _subsystem); }
        set { _phoneSystem.SetParameter(GetSubsystemStatusParam(_subsystem), value ? "1" : "0"); }
    }

    #endregion

    #region Settings

    /// <summary>
    /// Returns true if all parameters are set
    /// </summary>
    public bool IsConfigured()
    {
        // All three conditions must hold: a remote location, the subsystem enabled (for BACKUP, a
        // backup schedule), and a folder parameter. Only null fails the folder test, so an empty
        // folder value still counts as configured.
        if (!Location.Remote)
            return false;
        if (!IsEnabled(_phoneSystem, _subsystem))
            return false;
        return (SubsystemFolder != null);
    }

    /// <summary>
    /// Calculates days to archive
    /// </summary>
    /// <param name="daysDefault">Default value if archiving is disabled</param>
    public int GetDaysSchedule(int daysDefault)
    {
        // Passing null as GetSchedule's default makes a missing or non-numeric parameter come back
        // as null, which ?? then replaces with daysDefault. For example, with no parameter and
        // daysDefault 7, the result is 7.
        return GetSchedule(_phoneSystem, _subsystem, null) ?? daysDefault;
    }

    #endregion

    #region File operations

    /// <summary>
    /// Open a file synchronously
    /// </summary>
    /// <param name="folder">Database folder</param>
    /// <param name="filename">Filename</param>
    public IFile OpenFile(string folder, string filename)
    {
        // Blocks the calling thread until the async folder open finishes. Opening may also create
        // the subsystem folder remotely, as OpenFolderAsync does when it is missing.
        var f = OpenFolderAsync(folder).GetAwaiter().GetResult();
        return f.OpenFile(filename);
    }

    /// <summary>
    /// Deletes the archive folder
    /// </summary>
    /// <param name="folder">Database folder</param>
    public async Task<bool> DeleteFolder(string folder = null)
    {
        string baseFolder = SubsystemFolder;
        // Without a subsystem folder there is nothing to delete, so the method returns false
        // before any filesystem is created.
        if (string.IsNullOrEmpty(baseFolder))
            return false;

        // Read BASE folder
        var fs = _filesystemFactory.CreateFileSystem(Location);
        var remoteBase = Location.ActualPath;
        // The two cases differ in the parent folder. With folder "old" and subsystem folder "Rec",
        // "old" is deleted from ActualPath/Rec; with null, "Rec" itself is deleted from
        // ActualPath.
        if (folder != null)
        {
            // Delete a subfolder of the SUBSYSTEM folder
            remoteBase = fs.Combine(remoteBase, baseFolder);
        }
        else
        {
            // Delete SUBSYSTEM folder itself
            folder = baseFolder;
        }

        var baseFileSystemFolder = fs.OpenFolder(remoteBase);
        await baseFileSystemFolder.DeleteSubfolderAsync(folder, default);
        // True only means the delete call completed; failures in DeleteSubfolderAsync reach the
        // caller as exceptions, since nothing here catches them.
        return true;
    }

    /// <summary>
    /// Resolves ActualPath/subsystemFolder and creates the subsystem folder one level below
    /// ActualPath when ValidatePath reports it missing. It then appends the optional folder. Only
    /// the subsystem folder is checked and created; the appended subfolder is opened without any
    /// existence check. A missing folder parameter becomes an empty section name.
    /// </summary>
    public async Task<IFolder> OpenFolderAsync(string folder)
    {
        string sectionFolder = SubsystemFolder ?? "";

        // Open BASE folder
        var remoteFilesystem = _filesystemFactory.CreateFileSystem(Location);
        var remote = remoteFilesystem.Combine(Location.ActualPath, sectionFolder);

        // Validate REMOTE FOLDER existance
        if (!await remoteFilesystem.ValidatePath(remote, default))
        {
            // Create REMOTE FOLDER
            await remoteFilesystem.OpenFolder(Location.ActualPath).CreateSubfolderAsync(sectionFolder, default);
        }

        // Open SUBFOLDER
        if (folder != null)
            remote = remoteFilesystem.Combine(remote, folder);

        return remoteFilesystem.OpenFolder(remote);
    }

    /// <summary>
    /// Uploads the local file to the remote server
    /// </summary>
    /// <param name="remoteFolder">Upload target folder</param>
    /// <param name="remoteSubfolder">Subfolder to create and open (if any)</param>
    /// <param name="localFilename">Local filename</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>true if the file is uploaded successfully</returns>
    public async Task<bool> UploadFile(IFolder remoteFolder, string remoteSubfolder, string localFilename, CancellationToken cancellationToken)
    {
        try
        {
            // A missing local file is logged as a warning and reported as false, without touching
            // the remote side.
            if (!File.Exists(localFilename))
            {
                _logger.LogWarning("`{Path}` doesn't exist", localFilename);
                return false;
            }

            // The local file is opened before any remote subfolder is created, so an unreadable
            // local file fails before any remote change is made.
            using (var localFile = new FileStream(localFilename, FileMode.Open, FileAccess.Read))
            {
                // When a subfolder is named, the folder returned by CreateSubfolderAsync replaces
                // remoteFolder. The file then lands in that subfolder, and the error log below
                // names it.
                if (!string.IsNullOrEmpty(remoteSubfolder))
                    remoteFolder = await remoteFolder.CreateSubfolderAsync(remoteSubfolder, cancellationToken);

                // Only the local file name is kept: "/var/rec/a.wav" is uploaded as "a.wav" in the
                // target folder.
                using (var remoteFile = remoteFolder.CreateFile(System.IO.Path.GetFileName(localFilename)))
                {
                    await remoteFile.CopyFromAsync(localFile, cancellationToken);
                    return true;
                }

            }
        }
        catch (OperationCanceledException)
        { /* ignore cancel operation */ }
        catch (Exception ex)
        {
            // Cancellation falls through to false without logging. Any other failure is logged
            // with remoteFolder's string form and also returns false.
            _logger.LogError("Failed to upload `{LocalPath}` -> `{RemotePath}/`, {ExceptionMessage}",
                localFilename, remoteFolder, ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Deletes a remote file
    /// </summary>
    /// <param name="folder">Remote folder</param>
    /// <param name="filename">File name</param>
    public async Task<bool> DeleteFile(string folder, string filename)
    {
        // Goes through OpenFolderAsync, so this may first create the subsystem folder; it then
        // deletes without a cancellation token.
        var f = await OpenFolderAsync(folder);
        return await DeleteFile(f, filename, CancellationToken.None);
    }

    /// <summary>
    /// Deletes a remote file
    /// </summary>
    /// <param name="remoteFolder">Remote folder</param>
    /// <param name="filename">File name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<bool> DeleteFile(IFolder remoteFolder, string filename, CancellationToken cancellationToken)
    {
        // As in UploadFile, cancellation yields false silently, and any other exception is logged
        // and turned into false.
        try
        {
            await remoteFolder.DeleteFileAsync(filename, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        { /* ignore cancel operation */ }
        catch (Exception ex)
        {
            _logger.LogError("Failed to delete remote file `{Path}/{Filename}`, {ExceptionMessage}",
                remoteFolder.FullName, filename, ex.Message);
        }

        return false;
    }
    #endregion
}
