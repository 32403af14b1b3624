/*
 * Exercises backup and restore round trips over a database of the test's own. Each test seeds an
 * extension with a group, a property, a parameter, two cl_calls rows and two files in the app data
 * instance. It then builds an archive in memory with Backup, and either reads the archive as a zip
 * or feeds it back through Restore. Restore returns the exceptions the restore collected instead
 * of throwing, so tests assert on their messages. Every parameter set through Set is recorded and
 * deleted in Dispose, together with the seeded DNs and the database.
 */
using System.IO.Compression;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.BackupRestore.Helpers;
using GenericUtilsNet;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part006;

/// <summary>
/// Backup, restore and support info as 044's BackupRestoreUtils makes them, over the
/// configuration stand-in, a database of the test's own and the app data folder of the run.
/// </summary>
public sealed class BackupRestoreTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly BackupDatabase _db = new();
    private readonly string _instance = PathUtils.GetAppDataInstancePath();
    /// <summary>
    /// Next excludes its upper bound, so the number lies in 60000–69998; Dispose deletes DNs with
    /// this number or with this number followed by "1".
    /// </summary>
    private readonly string _number = Random.Shared.Next(60000, 69999).ToString();
    /// <summary>
    /// Unique per instance; it is listed in _parameters here because Seed sets it directly on _ps,
    /// not through Set.
    /// </summary>
    private readonly string _parameter = "T006_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    private readonly List<string> _parameters = [];

    public BackupRestoreTests()
    {
        // CreateDirectory is a no-op for an existing folder, so folders left by an earlier run
        // cause no error.
        foreach (var dir in new[] { "Data/Ivr/Prompts", "Data/Ivr/Voicemail", "Data/Http/Interface/provisioning", "Data/Http/Templates",
                     "Data/Fax", "Bin/Cert", "Data/Documents", "Data/Http/Reports/Logo", "Bin/SSL/BRIVOLIA/SSL" })
            Directory.CreateDirectory(Path.Combine(_instance, dir));
        // the installation's template of a provisioning folder, copied by restore
        Directory.CreateDirectory(Path.Combine(PathUtils.GetAppDataPath(), "Data/Http/provsubdir"));
        _parameters.Add(_parameter);
        // set by the installation: the backup records it, restore checks the archive against it
        if (_ps.GetParameterValue("VERSION") == null) Set("VERSION", "20.0.4.100");
        if (_ps.GetParameterValue("PROVISIONING_FOLDER_ROOT") == null)
            Set("PROVISIONING_FOLDER_ROOT", Path.Combine(_instance, "Data/Http/Interface/provisioning"));
    }

    public void Dispose()
    {
        foreach (var dn in _ps.GetDN().Where(d => d.Number == _number || d.Number == _number + "1"))
            dn.Delete();
        foreach (var name in _parameters)
            _ps.DeleteParameter(name);
        _db.Dispose();
    }

    private void Set(string name, string value)
    {
        // The name is recorded before the set, so Dispose still deletes it if SetParameter throws.
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private Extension Seed()
    {
        // The group gets a "users" role so the extension has a membership; the restore test checks
        // it comes back by name.
        var group = _ps.GetTenant().CreateGroup("T006 " + _number, [new RoleDescription { Name = "users" }]);
        group.Save();
        var ext = _ps.GetTenant().CreateExtension(_number);
        ext.FirstName = "Backup";
        ext.AuthPassword = "secret";
        ext.SetProperty("T006_PROP", "kept");
        ext.Groups = [group];
        ext.Save();
        _ps.SetParameter(_parameter, "before");
        // A fresh database hands out ids 1 and 2 here; the restore test relies on exactly these
        // ids.
        _db.Execute("INSERT INTO cl_calls DEFAULT VALUES; INSERT INTO cl_calls DEFAULT VALUES;");
        File.WriteAllText(Path.Combine(_instance, "Data/Ivr/Prompts", $"p{_number}.wav"), "prompt");
        File.WriteAllText(Path.Combine(_instance, "Data/Http/Reports/Logo", $"d{_number}.png"), "logo");
        return ext;
    }

    private byte[] Backup(string password = null, Action<_brivoliaBackup> adjust = null)
    {
        // Every optional part is switched on; a null password yields an unencrypted archive, as
        // the first test checks through the header.
        var config = new BackupConfig { CallHistory = true, Prompts = true, Voicemails = true, License = true, FqdnAndCerts = true, Password = password };
        using var backup = new BackupRestoreUtils(_ps).CreateBackup(_db.Operation, config, NullLogger.Instance);
        // Runs after CreateBackup and before StartBackup, so a test can replace what the backup
        // records, such as the license.
        adjust?.Invoke(backup);
        var stream = new MemoryStream();
        backup.StartBackup(stream);
        backup.WaitForFinish();
        // Backup errors are collected in Exceptions, not thrown, so they are asserted empty here.
        Assert.Empty(backup.Exceptions);
        return stream.ToArray();
    }

    private List<Exception> Restore(byte[] archive, string password = null)
    {
        using var restore = new BackupRestoreUtils(_ps).CreateRestore(_instance, _db.Operation, NullLogger.Instance);
        if (password != null)
        {
            restore.SetPassword(password);
            // Encryption is only enabled when a password is given; otherwise the restore reads the
            // archive as unencrypted.
            restore.EncryptionEnabled = true;
        }
        // The factory builds a new stream over the same bytes on each call, so every opening of
        // the archive starts at its beginning.
        restore.StartRestore(() => new MemoryStream(archive), false);
        restore.WaitForFinish();
        // Copied to a list so the errors stay usable after restore is disposed.
        return restore.Exceptions.ToList();
    }

    private static string Entry(ZipArchive zip, Func<string, bool> name)
    {
        // Single throws unless exactly one entry matches, so a missing or duplicated entry fails
        // the test.
        using var reader = new StreamReader(zip.Entries.Single(e => name(e.FullName)).Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void Backup_writes_header_objects_mapping_tables_and_folders()
    {
        var ext = Seed();

        var archive = Backup();

        using var zip = new ZipArchive(new MemoryStream(archive));
        Assert.True(BackupRestoreUtils.ReadHeader(NullLogger.Instance, new MemoryStream(archive), out var header));
        Assert.True(header.Options.IncludePhoneSystem);
        Assert.False(header.IsEncrypted);
        var db = Entry(zip, n => n.EndsWith("Db.xml"));
        Assert.Contains($"<Number>{_number}</Number>", db);
        Assert.Contains("T006_PROP", db);
        Assert.Contains(_parameter, db);
        // Backslashes are replaced before comparing, so the match holds whichever separator the
        // archive stored.
        Assert.Contains($"ID=\"{ext.ID}\"", Entry(zip, n => n.Replace('\\', '/') == "OtherSettings/MappingTable.xml"));
        var calls = Entry(zip, n => n.Replace('\\', '/') == "DbTables/cl_calls.csv").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // One header line plus the two seeded rows gives 3 non-empty lines.
        Assert.Equal(3, calls.Length);
        Assert.StartsWith("id,", calls[0]);
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        // The message lists every entry name, so a failure shows what the archive held instead.
        Assert.True(names.Contains($"httpprompts/p{_number}.wav"), string.Join(", ", names));
    }

    [Fact]
    public void Backup_records_the_version_with_the_installed_update_number()
    {
        Set("SPSVN_VERS", "4");

        using var zip = new ZipArchive(new MemoryStream(Backup()));

        // The update number "4" becomes the SpSvnVersion attribute of the version element, whose
        // text is the VERSION parameter.
        Assert.Contains($"SpSvnVersion=\"4\">{_ps.GetParameterValue("VERSION")}</version>", Entry(zip, n => n.EndsWith("Db.xml")));
    }

    [Fact]
    public void Backup_with_a_password_is_encrypted_and_restore_refuses_a_wrong_password()
    {
        Seed();
        var archive = Backup("pa55word");

        Assert.True(BackupRestoreUtils.ReadHeader(NullLogger.Instance, new MemoryStream(archive), out var header));
        Assert.True(header.IsEncrypted);
        using var restore = new BackupRestoreUtils(_ps).CreateRestore(_instance, _db.Operation, NullLogger.Instance);
        restore.EncryptionEnabled = true;
        restore.SetPassword("wrong");
        // IsPasswordValid checks the password against the header alone, without restoring
        // anything.
        Assert.False(restore.IsPasswordValid(header));
        restore.SetPassword("pa55word");
        Assert.True(restore.IsPasswordValid(header));
        // With the right password set, ReadDbXml decrypts the database part of the archive.
        Assert.Contains(_number, restore.ReadDbXml(new MemoryStream(archive)).ToString());

        // Changed after the backup, so a value still "after" shows the refused restore applied
        // nothing.
        _ps.SetParameter(_parameter, "after");
        Assert.Contains(Restore(archive, "wrong"), e => e.Message == "Specified password to decrypt this backup is wrong");
        Assert.Equal("after", _ps.GetParameterValue(_parameter));
    }

    [Fact]
    public void Restore_brings_back_objects_rows_sequences_and_folders()
    {
        var ext = Seed();
        var archive = Backup("pa55word");

        // the store, the database and the folders change after the backup
        _ps.GetDNByNumber(_number).Delete();
        _ps.SetParameter(_parameter, "after");
        // The table now holds ids 2, 3 and 4; the restore must bring back exactly 1 and 2.
        _db.Execute("DELETE FROM cl_calls WHERE id = 1; INSERT INTO cl_calls DEFAULT VALUES; INSERT INTO cl_calls DEFAULT VALUES;");
        File.Delete(Path.Combine(_instance, "Data/Ivr/Prompts", $"p{_number}.wav"));

        Assert.Empty(Restore(archive, "pa55word"));

        var restored = Assert.IsType<Extension>(_ps.GetDNByNumber(_number));
        // Restore creates a new object rather than reviving the deleted one, so the ID differs
        // while the data matches.
        Assert.NotEqual(ext.ID, restored.ID);
        Assert.Equal("Backup", restored.FirstName);
        Assert.Equal("kept", restored.GetPropertyValue("T006_PROP"));
        Assert.Equal("T006 " + _number, Assert.Single(restored.Groups).Name);
        Assert.Equal("before", _ps.GetParameterValue(_parameter));
        Assert.Equal("1,2", _db.Scalar<string>("SELECT string_agg(id::text, ',' ORDER BY id) FROM cl_calls"));
        // The sequence is restored too: the next value is 3, not the 5 it would give after the
        // extra inserts.
        Assert.Equal(3, _db.Scalar<int>("SELECT nextval('sqcl_calls')"));
        Assert.True(File.Exists(Path.Combine(_instance, "Data/Ivr/Prompts", $"p{_number}.wav")));
    }

    [Fact]
    public void Restore_refuses_an_archive_licensed_to_another_key()
    {
        Seed();
        // The installation's key differs from CCCC-DDDD, the key the adjusted backup records in
        // its license.
        Set("PBX_LICKEY", "AAAA-BBBB");
        var archive = Backup(adjust: b =>
        {
            var license = new LicenseInformation();
            license.LicParams["licensekey"] = "CCCC-DDDD";
            b.SetLicense(license);
        });
        _ps.SetParameter(_parameter, "after");

        var errors = Restore(archive);

        Assert.Contains(errors, e => e.Message.Contains("different license key"));
        // The refusal is also written to the event log as entry 30024.
        Assert.Contains(_ps.GetAll<EventLogEntry>(), e => e.EventId == 30024);
        Assert.Equal("after", _ps.GetParameterValue(_parameter));
    }
}
