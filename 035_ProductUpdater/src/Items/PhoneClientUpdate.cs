/*
 * Tracks one phone client package per platform name. ReadServerVersionAsync reads the server
 * descriptor: version, the zip name from resource_name64, the description and an optional link,
 * plus any restriction. For "Windows" the local version comes from the system accessor; for other
 * names it comes from a descriptor file at the local target. UpdateAsync downloads the zip next to
 * that target. For "MacOS" it also downloads the descriptor itself, and otherwise it stores the
 * version in the accessor. ReadServerVersionAsync must run first so that ZipFile is set.
 */
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

internal sealed class PhoneClientUpdate : UpdateSubject
{
    private readonly ISystemAccessor _systemAccessor;
    public PhoneClientUpdate(ILogger<PhoneClientUpdate> log, ISystemAccessor systemAccessor) : base(log)
    {
        _systemAccessor = systemAccessor;
        this.TargetDirectory = Path.Combine(systemAccessor.AppDataPath, "Data", "Http", "Interface", "MyPhone");
    }

    public string? ZipFile { get; set; }

    /// <summary>
    /// Example: local "1.4" against server "1.5" compares lower, so the result is true. A null or
    /// empty local version is always true.
    /// </summary>
    public override bool OutOfDate => string.IsNullOrEmpty(this.LocalVersion) || (VersionStringComparer.CompareStatic(this.LocalVersion, this.ServerVersion) < 0);

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
        // Resetting first means a missing descriptor leaves the version null, which OutOfDate
        // treats as outdated.
        this.LocalVersion = null;
        if (this.Name == "Windows")
        {
            LocalVersion = _systemAccessor.MyPhoneVersion;
            return;
        }
        string file = this.LocalTarget(baseDir);
        if (File.Exists(file))
        {
            XDocument doc = XDocument.Load(file);
            this.LocalVersion = doc.Root.Element("version").Value;
        }
    }

    public override async Task ReadServerVersionAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        // The version, resource_name64 and description elements are required, since .Value on a
        // missing element throws. The description link is optional.
        XElement element = (await updater.LoadXmlAsync(this.RelativeFilename, cancellationToken).ConfigureAwait(false)).Root;
        this.ServerVersion = element.Element("version").Value;
        this.ZipFile = element.Element("resource_name64").Value;
        this.Description = element.Element("description").Value;

        this.DescriptionLink = element.Element("description_link")?.Value;

        ReadRestriction(element);
    }

    public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        string target = this.LocalTarget(updater.LocalTemplateDir);
        string updateDir = Path.GetDirectoryName(target);
        Directory.CreateDirectory(updateDir);

        // The zip is stored in the descriptor's folder under the local template directory.
        await updater.LoadBinaryFileAsync(Category + "/" + ZipFile, Path.Combine(updateDir, ZipFile!), cancellationToken).ConfigureAwait(false);
        if (this.Name == "MacOS")
            await updater.LoadBinaryFileAsync(this.RelativeFilename, target, cancellationToken).ConfigureAwait(false);
        else
            _systemAccessor.MyPhoneVersion = ServerVersion;
        // LocalVersion is set only after both downloads have succeeded.
        this.LocalVersion = this.ServerVersion;
    }
}
