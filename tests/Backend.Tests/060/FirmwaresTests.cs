/*
 * Checks the firmware catalogue, publishing and cleanup services started from FirmwaresHost,
 * working in its provisioning folder. Uploaded files sit under firmware_new/<vendor> and published
 * copies under firmware/<vendor>. Each call to env.Start() builds a new set of services, so a
 * second call shows what an earlier manager wrote to firmware_new/firmwares.json. The helpers
 * write plain files and zip archives, creating parent folders first, and read the Firmware
 * attribute from a phone's settings XML. The tests cover reading and saving the catalogue, adding
 * and deleting alternatives, publishing with PrepareUpdate, and the cleanup of unused entries and
 * files.
 */
using System.IO.Compression;
using System.Xml.Linq;
using _BRIVOLIA.Firmwares;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part060;

public sealed class FirmwaresTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for every test, so each test gets its own host and Dispose
    /// tears it down afterwards.
    /// </summary>
    readonly FirmwaresHost env = new();

    public void Dispose() => env.Dispose();

    /// <summary>
    /// Files are placed in NewFolder before they are added to the catalogue. PrepareUpdate copies
    /// them to PublishedFolder, and the assertions in the publish test read them there.
    /// </summary>
    string NewFolder(string vendor) => Path.Combine(env.ProvisioningPath, "firmware_new", vendor);
    string PublishedFolder(string vendor) => Path.Combine(env.ProvisioningPath, "firmware", vendor);

    /// <summary>
    /// File.WriteAllText throws when the folder is missing, so the parent folders are created
    /// first.
    /// </summary>
    static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Entry names are stored exactly as given, including names that climb with "../". The
    /// zip-refusal test relies on this. In Create mode a ZipArchive lets only one entry stream be
    /// open at a time, so each writer is disposed before the next entry is created.
    /// </summary>
    static void Zip(string path, params (string Name, string Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
    }

    /// <summary>
    /// Returns null when the root has no Firmware attribute. The tests use that to show that a
    /// phone has no firmware set.
    /// </summary>
    static string FirmwareAttribute(PhoneDevice pd) => XDocument.Parse(pd.Settings).Root.Attribute("Firmware")?.Value;

    [Fact]
    public void Catalogue_IsReadFromItsFile_EntriesWithBadFileNamesAreRefused()
    {
        // The catalogue is written before Start, so the manager reads it at startup. Of the three
        // entries, only GoodUA is kept. EvilUA has a download "../../escape.bin" and EvilDirUA has
        // the subdirectory "..", and either path would lead out of the vendor folder.
        Write(Path.Combine(env.ProvisioningPath, "firmware_new", "firmwares.json"), """
            [
              {"Name":"GoodUA","Vendor":"acme","LocalVersion":"1.2","Subdirectory":"acme","Filename":"fw-1.2.bin","Downloads":["lang.zip"]},
              {"Name":"EvilUA","Vendor":"acme","LocalVersion":"6.6","Subdirectory":"acme","Filename":"fw.bin","Downloads":["../../escape.bin"]},
              {"Name":"EvilDirUA","Vendor":"acme","LocalVersion":"6.6","Subdirectory":"..","Filename":"fw.bin"}
            ]
            """);

        var manager = env.Start().GetRequiredService<IFirmwareManager>();

        Assert.Equal(["GoodUA"], manager.Firmwares.Select(f => f.Name));
        Assert.Equal("fw-1.2.bin", manager.GetLocalFirmware("GoodUA").Filename);
        Assert.Null(manager.GetLocalFirmware("EvilUA"));
        // HasFirmware matches vendor, version and filename together. The call with "1.3" differs
        // from the entry only in its version and finds nothing.
        Assert.True(manager.HasFirmware("acme", "1.2", "fw-1.2.bin"));
        Assert.False(manager.HasFirmware("acme", "1.3", "fw-1.2.bin"));
    }

    [Fact]
    public void Catalogue_AddFindUpdateDelete_IsSavedAndReadBackByTheNextStart()
    {
        var manager = env.Start().GetRequiredService<IFirmwareManager>();
        Write(Path.Combine(NewFolder("snom"), "a.bin"), "A");
        Write(Path.Combine(NewFolder("snom"), "b.bin"), "B");

        // The vendor is given as "Snom", but the assertions below find the files and the generated
        // settings in the lowercase "snom" folder. The second call adds b.bin to the same D785 set
        // instead of making a new one.
        manager.AddAlternative("D785", "Snom", "a.bin");
        manager.AddAlternative("D785", "Snom", "b.bin");

        // a snom set gets its two firmware-settings files as downloads and patches
        var set = manager.GetLocalFirmware("D785");
        Assert.Equal(["D785.xml", "D785_external.xml"], set.Downloads);
        Assert.Equal(set.Downloads, set.Patches);
        // The generated settings file keeps its placeholders in firmware_new. They are filled in
        // only on the published copy, as the publish test shows.
        Assert.Contains("%%PROVLINKLOCAL%%/firmware/snom/%%firmware%%", File.ReadAllText(Path.Combine(NewFolder("snom"), "D785.xml")));
        // The lookup key is the subdirectory plus the filename, relative to firmware_new. A hit
        // returns the set and the matching alternative as a tuple. A miss returns false with a
        // null out value.
        Assert.True(manager.TryFindAlternative(Path.Combine("snom", "b.bin"), out var found));
        Assert.Equal("D785", found.Value.Item1.Name);
        Assert.Equal("b.bin", found.Value.Item2.Filename);
        Assert.False(manager.TryFindAlternative(Path.Combine("snom", "c.bin"), out var none));
        Assert.Null(none);

        // `with` makes a changed copy of the record. SaveVersions writes the catalogue, and the
        // next Start reads both the language and the two alternatives back.
        manager.Update(set with { Language = "de" });
        manager.SaveVersions();
        var reread = env.Start().GetRequiredService<IFirmwareManager>();
        Assert.Equal("de", reread.GetLocalFirmware("D785").Language);
        Assert.Equal(2, reread.GetLocalFirmware("D785").FirmwareAlternatives.Length);

        // deleting one alternative removes its file; deleting the last removes the set and its files
        reread.Delete(Path.Combine("snom", "a.bin"));
        Assert.False(File.Exists(Path.Combine(NewFolder("snom"), "a.bin")));
        Assert.Single(reread.GetLocalFirmware("D785").FirmwareAlternatives);
        reread.Delete(Path.Combine("snom", "b.bin"));
        Assert.Null(reread.GetLocalFirmware("D785"));
        Assert.False(File.Exists(Path.Combine(NewFolder("snom"), "D785.xml")));
        Assert.Empty(env.Start().GetRequiredService<IFirmwareManager>().Firmwares);

        // deleting all removes both folders and leaves an empty catalogue
        reread.AddAlternative("T54W", "acme", "t.bin");
        Write(Path.Combine(PublishedFolder("acme"), "t.bin"), "T");
        reread.DeleteAll();
        Assert.Empty(reread.Firmwares);
        Assert.False(Directory.Exists(PublishedFolder("acme")));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(env.ProvisioningPath, "firmware_new", "firmwares.json")));
    }

    [Fact]
    public void PrepareUpdate_PublishesFilesUnzipsFillsLinksAndSetsFirmwareOnThePhonesByMac()
    {
        var services = env.Start();
        var manager = services.GetRequiredService<IFirmwareManager>();
        var repository = services.GetRequiredService<IFirmwareRepository>();
        Write(Path.Combine(NewFolder("acme"), "fw-2.bin"), "firmware");
        Zip(Path.Combine(NewFolder("acme"), "lang.zip"), ("lang/de.txt", "Hallo"));
        Write(Path.Combine(NewFolder("acme"), "fw.cfg"), "url=%%PROVLINKLOCAL%%/firmware/acme/%%firmware%% dir=%%PROVSUBDIR%%");
        // The set downloads lang.zip and fw.cfg, and only fw.cfg is listed among the files to
        // patch.
        var firmware = new Firmware("ModelUA", "acme", "2.0", "de", "", ["lang.zip", "fw.cfg"], ["fw.cfg"], "fw-2.bin", "acme");
        manager.Update(firmware);
        var (ext, _) = env.Phone("00:11:22:AA:BB:CC");
        var (other, _) = env.Phone("00:11:22:AA:BB:DD");

        // The MAC is given in lower case, while the phone was made with upper case. It still
        // matches that phone, and the phone ending in DD is left without a Firmware attribute.
        repository.PrepareUpdate(firmware, ["00:11:22:aa:bb:cc"], firmware.SelectByVersion("2.0"));

        Assert.Equal("firmware", File.ReadAllText(Path.Combine(PublishedFolder("acme"), "fw-2.bin")));
        // The archive is unpacked into the published vendor folder and keeps its entry path, so
        // lang/de.txt ends up at firmware/acme/lang/de.txt.
        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(PublishedFolder("acme"), "lang", "de.txt")));
        // On the published copy, %%PROVLINKLOCAL%% becomes the host's provisioning URL with
        // env.Tag, %%firmware%% becomes the alternative's filename fw-2.bin, and %%PROVSUBDIR%%
        // becomes the tag. The copy in firmware_new keeps its placeholders.
        Assert.Equal($"url=http://pbx.test.local:5000/provisioning/{env.Tag}/firmware/acme/fw-2.bin dir={env.Tag}",
            File.ReadAllText(Path.Combine(PublishedFolder("acme"), "fw.cfg")));
        Assert.Contains("%%firmware%%", File.ReadAllText(Path.Combine(NewFolder("acme"), "fw.cfg")));
        var phone = FirmwaresHost.Reload(ext);
        Assert.Equal("fw-2.bin", FirmwareAttribute(phone));
        Assert.Equal("de", XDocument.Parse(phone.Settings).Root.Attribute("FirmwareLang")?.Value);
        Assert.Null(FirmwareAttribute(FirmwaresHost.Reload(other)));
    }

    [Fact]
    public void PrepareUpdate_RefusesAZipEntryLeavingItsFolder()
    {
        var services = env.Start();
        Write(Path.Combine(NewFolder("acme"), "fw.bin"), "firmware");
        // ok.txt comes before the climbing entry. That is why the extraction stops partway: ok.txt
        // is published, and the exception is raised at the bad entry.
        Zip(Path.Combine(NewFolder("acme"), "evil.zip"), ("ok.txt", "fine"), ("../../escaped.txt", "bad"));
        var firmware = new Firmware("EvilUA", "acme", "1", "", "", ["evil.zip"], null, "fw.bin", "acme");

        Assert.Throws<InvalidDataException>(() =>
            services.GetRequiredService<IFirmwareRepository>().PrepareUpdate(firmware, [], firmware.SelectByVersion("1")));

        // From firmware/acme, "../../escaped.txt" would land at the provisioning root, so that is
        // where the test checks that nothing was written.
        Assert.False(File.Exists(Path.Combine(env.ProvisioningPath, "escaped.txt")));
        Assert.True(File.Exists(Path.Combine(PublishedFolder("acme"), "ok.txt")));
    }

    [Fact]
    public void Cleanup_KeepsOnlyConfiguredModels_DryRunListsAndDeleteRemovesFilesAndPhoneReferences()
    {
        var services = env.Start();
        var manager = services.GetRequiredService<IFirmwareManager>();
        var cleanup = services.GetRequiredService<IFirmwareCleanupService>();
        var (ext, _) = env.Phone("00:11:22:33:44:55");
        // The host lists a configured model named from env.Tag in upper case. The firmware below
        // uses env.Tag as it is, and cleanup still keeps it as a configured model.
        Assert.Contains(env.Tag.ToUpperInvariant() + "UA", services.GetRequiredService<IPhoneConfiguration>().GetConfiguredPhoneModels());

        var used = new Firmware(env.Tag + "UA", "acme", "1", "", "", filename: "used.bin", subdirectory: "acme");
        manager.Update(used);
        manager.Update(new Firmware("GoneUA", "acme", "1", "", "", filename: "gone.bin", subdirectory: "acme"));
        Write(Path.Combine(NewFolder("acme"), "used.bin"), "u");
        Write(Path.Combine(PublishedFolder("acme"), "used.bin"), "u");
        Write(Path.Combine(NewFolder("acme"), "gone.bin"), "gone");
        Write(Path.Combine(PublishedFolder("acme"), "kept.bin"), "kept!");
        Write(Path.Combine(PublishedFolder("acme"), "settings.xml"), "<x/>");
        // Publishing GoneUA sets the phone's Firmware attribute to gone.bin. The file cleanup
        // later has to clear that reference. Downloads is set to empty here.
        services.GetRequiredService<IFirmwareRepository>().PrepareUpdate(new Firmware("GoneUA", "acme", "1", filename: "gone.bin", subdirectory: "acme") { Downloads = [] },
            ["00:11:22:33:44:55"], new FirmwareAlternative("1", "", "gone.bin"));
        Assert.Equal("gone.bin", FirmwareAttribute(FirmwaresHost.Reload(ext)));

        // Returns the number of catalogue entries removed. GoneUA is the one model that is not
        // configured, so the count is 1.
        Assert.Equal(1, cleanup.CleanupFirmwareList());
        Assert.Equal([env.Tag + "UA"], manager.Firmwares.Select(f => f.Name));

        var keep = Path.Combine("firmware", "acme", "kept.bin");
        // The list given here names kept.bin, so the dry run spares it. What is left is two 4-byte
        // copies of gone.bin, one published and one in firmware_new, which gives 2 files and 8
        // bytes. The dry run deletes no file and leaves the phone's reference in place.
        var dry = cleanup.CleanupFirmwareFiles(dryRun: true, [keep]);
        Assert.Equal(2, dry.fileCount);
        Assert.Equal(8, dry.fileTotalSize);
        Assert.Equal([Path.Combine("firmware", "acme", "gone.bin"), Path.Combine("firmware_new", "acme", "gone.bin")], dry.unusedFiles);
        Assert.True(File.Exists(Path.Combine(PublishedFolder("acme"), "gone.bin")));
        Assert.Equal("gone.bin", FirmwareAttribute(FirmwaresHost.Reload(ext)));

        // Without the list, kept.bin is no longer spared, so the count is 3: both gone.bin copies
        // plus kept.bin. used.bin stays because a kept entry names it, and settings.xml is not
        // among the files removed. Deleting gone.bin also clears the phone's Firmware attribute.
        var done = cleanup.CleanupFirmwareFiles();
        Assert.Equal(3, done.fileCount);
        Assert.False(File.Exists(Path.Combine(PublishedFolder("acme"), "gone.bin")));
        Assert.False(File.Exists(Path.Combine(PublishedFolder("acme"), "kept.bin")));
        Assert.True(File.Exists(Path.Combine(PublishedFolder("acme"), "used.bin")));
        Assert.True(File.Exists(Path.Combine(PublishedFolder("acme"), "settings.xml")));
        Assert.Null(FirmwareAttribute(FirmwaresHost.Reload(ext)));
    }
}
