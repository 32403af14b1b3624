/*
 * Tests location settings stored as one JSON parameter, the migration of the older backup and
 * recording archive parameters into it, and the per-subsystem remote archiving service. The
 * service's file operations run against the FTP server fixture shared by the class. Each test
 * starts and ends with every name in Parameters deleted from the phone system root, so none sees
 * values left by another. Each test also gets its own container and local temporary folder.
 */
using System.Text.Json;
using _BRIVOLIA.Filesystem;
using Autofac;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part015;

/// <summary>
/// Location settings kept as one JSON parameter, their migration from the older parameters, and
/// the per-subsystem remote archiving service against a local FTP server.
/// </summary>
public sealed class RemoteStorageTests : IClassFixture<FtpServerFixture>, IDisposable
{
    /// <summary>
    /// Every parameter a test here sets or reads back; Clear deletes only these, so a test that
    /// sets a new parameter must add it here.
    /// </summary>
    private static readonly string[] Parameters =
    [
        ParameterDefinitions.RemoteStorage.Name, ParameterDefinitions.RemoteConfigurationRequired.Name,
        ParameterDefinitions.BackupRepositoryFileSystem.Name, ParameterDefinitions.BackupRepositoryPath.Name,
        ParameterDefinitions.PsBackupBackupRotationCount.Name, "BACKUP_SCHEDULE", "RECORDING_ARCHIVE",
        "REC_REMOTE_ENABLE", "REC_REMOTE_FOLDER", "REC_REMOTE_SCHEDULE", "REC_ARCHIVING", "BACKUP_REMOTE_FOLDER",
    ];

    private readonly FtpServerFixture _ftp;
    /// <summary>
    /// Built per test and disposed in Dispose; services are resolved through a Func factory that
    /// takes the subsystem.
    /// </summary>
    private readonly IContainer _container = FilesystemContainer.Build();
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// Used as LocalPath and as the source of uploads; Read replaces a LocalPath that does not
    /// exist with the default, so the folder is created in the constructor.
    /// </summary>
    private readonly string _local = Path.Combine(Path.GetTempPath(), "rs015-" + Guid.NewGuid().ToString("N"));

    public RemoteStorageTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        Directory.CreateDirectory(_local);
        // Clearing here as well as in Dispose makes the test start without values any earlier run
        // left in the root configuration.
        Clear();
    }

    public void Dispose()
    {
        Clear();
        _container.Dispose();
        Directory.Delete(_local, true);
    }

    private void Clear()
    {
        foreach (var name in Parameters)
            _ps.DeleteParameter(name);
    }

    [Fact]
    public void Location_settings_are_written_and_read_as_one_json_parameter()
    {
        new LocationSettings
        {
            FileSystemType = FileSystemType.Sftp, SftpPath = "sftp://files.example/pbx", SftpUser = "u", SftpPassword = "p",
            LocalPath = _local
        }.Write(_ps);

        // Parses the stored raw value to check the JSON property name SftpPath itself, not only
        // the round trip through Read.
        using (var stored = JsonDocument.Parse(_ps.GetParameterValue(ParameterDefinitions.RemoteStorage.Name)))
            Assert.Equal("sftp://files.example/pbx", stored.RootElement.GetProperty("SftpPath").GetString());

        var read = LocationSettings.Read(_ps);
        // For an Sftp location Remote is true and ActualPath is the SftpPath.
        Assert.Equal((FileSystemType.Sftp, true, "sftp://files.example/pbx", "u", _local),
            (read.GetFileSystemType(), read.Remote, read.ActualPath, read.SftpUser, read.LocalPath));

        // With localOnly the stored remote type is ignored: the type is Local, Remote is false and
        // ActualPath is the local folder.
        var localOnly = LocationSettings.Read(_ps, localOnly: true);
        Assert.Equal((FileSystemType.Local, false, _local), (localOnly.GetFileSystemType(), localOnly.Remote, localOnly.ActualPath));
    }

    [Fact]
    public void Unreadable_settings_or_a_missing_local_folder_fall_back_to_defaults()
    {
        // Malformed JSON must not throw; Read gives the Local type and the default local path.
        _ps.SetParameter(ParameterDefinitions.RemoteStorage.Name, "{ not json");
        var read = LocationSettings.Read(_ps);
        Assert.Equal(FileSystemType.Local, read.FileSystemType);
        Assert.Equal(LocationSettings.DefaultLocalPath, read.LocalPath);
        Assert.StartsWith(TestEnvironment.AppData, LocationSettings.DefaultLocalPath);

        // The gone folder is never created, so only LocalPath falls back to the default while the
        // Ftp type is kept.
        new LocationSettings { FileSystemType = FileSystemType.Ftp, LocalPath = Path.Combine(_local, "gone") }.Write(_ps);
        read = LocationSettings.Read(_ps);
        Assert.Equal((FileSystemType.Ftp, LocationSettings.DefaultLocalPath), (read.FileSystemType, read.LocalPath));
    }

    [Fact]
    public void Migrate_joins_backup_and_recording_archive_locations_under_their_common_base()
    {
        // Old parameters: the backup type as an integer plus a path, a backup schedule, and the
        // recording archive JSON with its own FTP location and credentials.
        _ps.SetParameter(ParameterDefinitions.BackupRepositoryFileSystem.Name, ((int)FileSystemType.Ftp).ToString());
        _ps.SetParameter(ParameterDefinitions.BackupRepositoryPath.Name, "ftp://nas.example/pbx/backups");
        _ps.SetParameter("BACKUP_SCHEDULE", "daily");
        _ps.SetParameter("RECORDING_ARCHIVE", """
            {"IsEnabled":true,"ArchiveSchedule":{"Frequency":2},
             "Location":{"FileSystemType":1,"FtpPath":"ftp://nas.example/pbx/recordings","FtpUser":"u","FtpPassword":"p"}}
            """);

        LocationSettings.Migrate(_ps);

        var unified = LocationSettings.Read(_ps);
        // Both old paths share the base ending in pbx, which becomes FtpPath. The user u is
        // present only in the recording archive location.
        Assert.Equal((FileSystemType.Ftp, "ftp://nas.example/pbx", "u"), (unified.FileSystemType, unified.FtpPath, unified.FtpUser));
        // Each old path's segment after the common base becomes that subsystem's folder.
        Assert.Equal("recordings", RemoteStorageService.GetFolder(_ps, RemoteStorageSubsystem.REC));
        Assert.Equal("backups", RemoteStorageService.GetFolder(_ps, RemoteStorageSubsystem.BACKUP));
        Assert.True(RemoteStorageService.IsEnabled(_ps, RemoteStorageSubsystem.REC));
        // Archive frequency 2 in the old JSON is expected to come out as schedule 7.
        Assert.Equal(7, RemoteStorageService.GetSchedule(_ps, RemoteStorageSubsystem.REC, null));
        Assert.Null(_ps.GetParameterValue(ParameterDefinitions.RemoteConfigurationRequired.Name));

        // Once the common parameter exists, a later run changes nothing.
        _ps.SetParameter("RECORDING_ARCHIVE", "{}");
        // Once the unified parameter exists, Migrate reports doing nothing. The migrated REC
        // folder stays even though RECORDING_ARCHIVE now holds no location.
        Assert.Contains("do nothing", LocationSettings.Migrate(_ps));
        Assert.Equal("recordings", RemoteStorageService.GetFolder(_ps, RemoteStorageSubsystem.REC));
    }

    [Fact]
    public async Task Remote_archiving_uploads_reads_and_deletes_on_the_ftp_server()
    {
        // FtpPath points at this folder under the server root; the service then creates the Rec
        // folder beneath it.
        Directory.CreateDirectory(Path.Combine(_ftp.Root, "archive"));
        new LocationSettings
        {
            FileSystemType = FileSystemType.Ftp, FtpPath = _ftp.Url("archive"),
            FtpUser = FtpServerFixture.User, FtpPassword = FtpServerFixture.Password
        }.Write(_ps);
        RemoteStorageService.SetEnabled(_ps, RemoteStorageSubsystem.REC, true, null);
        RemoteStorageService.SetFolder(_ps, RemoteStorageSubsystem.REC, "Rec", null);
        var recordings = Path.Combine(_local, "call1.wav");
        // 50,000 bytes from a Random seeded with 3, so the content is the same each run and is
        // compared byte for byte after upload and download.
        var data = new byte[50_000];
        new Random(3).NextBytes(data);
        File.WriteAllBytes(recordings, data);

        // The generated Func factory receives REC and returns the service for that subsystem.
        var service = _container.Resolve<Func<RemoteStorageSubsystem, IRemoteStorageService>>()(RemoteStorageSubsystem.REC);
        Assert.True(service.IsConfigured());
        Assert.Equal((true, FileSystemType.Ftp), (service.Enabled, service.Type));

        var folder = await service.OpenFolderAsync(null);
        Assert.True(Directory.Exists(Path.Combine(_ftp.Root, "archive", "Rec")));
        // The upload goes into a subfolder of the opened folder. A missing local file gives false
        // rather than an exception.
        Assert.True(await service.UploadFile(folder, "2024-05", recordings, CancellationToken.None));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_ftp.Root, "archive", "Rec", "2024-05", "call1.wav")));
        Assert.False(await service.UploadFile(folder, "2024-05", Path.Combine(_local, "missing.wav"), CancellationToken.None));

        var copy = new MemoryStream();
        using (var file = service.OpenFile("2024-05", "call1.wav"))
            await file.CopyToAsync(copy);
        Assert.Equal(data, copy.ToArray());

        Assert.True(await service.DeleteFile("2024-05", "call1.wav"));
        Assert.False(File.Exists(Path.Combine(_ftp.Root, "archive", "Rec", "2024-05", "call1.wav")));
        // DeleteFolder removes the whole Rec folder on the server.
        Assert.True(await service.DeleteFolder());
        Assert.False(Directory.Exists(Path.Combine(_ftp.Root, "archive", "Rec")));
    }

    [Fact]
    public void Subsystem_parameters_and_the_backup_exceptions()
    {
        // BACKUP is enabled by a backup schedule and keeps its schedule in the rotation count.
        Assert.False(RemoteStorageService.IsEnabled(_ps, RemoteStorageSubsystem.BACKUP));
        // For BACKUP, enabled means BACKUP_SCHEDULE is set: setting it enables, and SetEnabled
        // false deletes it.
        _ps.SetParameter("BACKUP_SCHEDULE", "daily");
        Assert.True(RemoteStorageService.IsEnabled(_ps, RemoteStorageSubsystem.BACKUP));
        RemoteStorageService.SetEnabled(_ps, RemoteStorageSubsystem.BACKUP, false, null);
        Assert.Null(_ps.GetParameterValue("BACKUP_SCHEDULE"));
        // The BACKUP schedule is written as the plain number into the rotation count parameter.
        RemoteStorageService.SetSchedule(_ps, RemoteStorageSubsystem.BACKUP, 5, null);
        Assert.Equal("5", _ps.GetParameterValue(ParameterDefinitions.PsBackupBackupRotationCount.Name));

        // Other subsystems: only "1" enables, a schedule that is not a number gives the default.
        _ps.SetParameter("REC_REMOTE_ENABLE", "yes");
        // Any value other than "1", here "yes", leaves REC disabled.
        Assert.False(RemoteStorageService.IsEnabled(_ps, RemoteStorageSubsystem.REC));
        _ps.SetParameter("REC_REMOTE_SCHEDULE", "weekly");
        // A schedule that does not parse as a number yields the caller's default, here 30.
        Assert.Equal(30, RemoteStorageService.GetSchedule(_ps, RemoteStorageSubsystem.REC, 30));

        // A local location is never configured for archiving, whatever the subsystem says.
        new LocationSettings { FileSystemType = FileSystemType.Local }.Write(_ps);
        RemoteStorageService.SetEnabled(_ps, RemoteStorageSubsystem.REC, true, null);
        RemoteStorageService.SetFolder(_ps, RemoteStorageSubsystem.REC, "Rec", null);
        var service = _container.Resolve<Func<RemoteStorageSubsystem, IRemoteStorageService>>()(RemoteStorageSubsystem.REC);
        // With a Local location the service is neither configured nor enabled, even though
        // SetEnabled was called with true.
        Assert.False(service.IsConfigured());
        Assert.False(service.Enabled);
        // The Archiving setter is stored, so the static IsArchiving reads it back for REC.
        service.Archiving = true;
        Assert.True(RemoteStorageService.IsArchiving(_ps, RemoteStorageSubsystem.REC));

        // A null folder clears it, so GetFolder returns null.
        RemoteStorageService.SetFolder(_ps, RemoteStorageSubsystem.REC, null, null);
        Assert.Null(RemoteStorageService.GetFolder(_ps, RemoteStorageSubsystem.REC));
    }
}
