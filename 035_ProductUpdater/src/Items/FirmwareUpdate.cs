/*
 * Downloads the files of one firmware release into the firmware manager's folder for Subdirectory
 * and then registers the release with that manager. The OutOfDate check compares comma-separated
 * version lists position by position. UpdateAsync first fetches each alternative whose file is
 * missing or unknown to the manager. It then fetches every entry in Downloads, with a hash from
 * File2Hash when one is listed. Finally it copies ServerVersion to LocalVersion and passes a new
 * Firmware built from the item's fields to Firmwares.Update. Firmwares must be assigned before
 * UpdateAsync is called.
 */
using System.ComponentModel.DataAnnotations;

using _BRIVOLIA.Firmwares;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

public sealed class FirmwareUpdate : Update, IFirmware
{
    public FirmwareUpdate(ILogger<FirmwareUpdate> log) : base(log)
    {
    }

    public List<string> Downloads { get; set; } = [];

    public Dictionary<string, string> File2Hash = [];

    public List<string> Patches { get; set; } = [];


    public string Language { get; set; }

    public string Vendor { get; set; }

    public string Revision { get; set; }

    public string Subdirectory { get; set; }

    public List<FirmwareAlternative> FirmwareAlternatives { get; set; } = [];

    public IFirmwareManager Firmwares { get; set; }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
    }

    /// <summary>
    /// The "is string[]" patterns always match and only bind names. Example: local "1.2, 3.0"
    /// against server "1.2,3.1" trims to two-element lists, and the second pair compares lower, so
    /// the result is true. An empty local version is true at once, and lists of different length
    /// are true whatever they hold.
    /// </summary>
    public override bool OutOfDate => string.IsNullOrEmpty(LocalVersion) || LocalVersion.Split(',', StringSplitOptions.None).Select(s => s.Trim()).ToArray() is string[] localVersions
        && ServerVersion.Split(',', StringSplitOptions.None).Select(s => s.Trim()).ToArray() is string[] serverVersions
        && (localVersions.Length != serverVersions.Length || localVersions.Where((v, i) => VersionStringComparer.CompareStatic(v, serverVersions[i]) < 0).Any());

    public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        string folder = Firmwares.GetPathToNewFirmwareFolder(Subdirectory);
        foreach (FirmwareAlternative fa in FirmwareAlternatives)
        {
            string file = Subdirectory + "/" + fa.Filename;
            string localFile = Path.Combine(folder, fa.Filename);
            // An alternative is downloaded again unless its file exists on disk and the manager
            // already reports that vendor, version and filename.
            if (!File.Exists(localFile) || !Firmwares.HasFirmware(Vendor, fa.Version, fa.Filename))
                await updater.LoadBinaryFileAsync("firmwareupdates/" + file, localFile, cancellationToken, fa.Hash).ConfigureAwait(false);
        }
        foreach (string down in Downloads)
        {
            string file = Subdirectory + "/" + down;
            string localFile = Path.Combine(folder, down);
            // When no hash is listed, null is passed and the download gets no hash value.
            File2Hash.TryGetValue(down, out string? hash);
            await updater.LoadBinaryFileAsync("firmwareupdates/" + file, localFile, cancellationToken, hash).ConfigureAwait(false);
        }

        // The version is updated only after every download has finished. An exception from any
        // download therefore leaves both the local version and the manager unchanged.
        LocalVersion = ServerVersion;
        Firmwares.Update(new Firmware(Name, Vendor, LocalVersion, Language, Description, [.. Downloads], [.. Patches], Filename, Subdirectory, [.. FirmwareAlternatives]));
    }
}
