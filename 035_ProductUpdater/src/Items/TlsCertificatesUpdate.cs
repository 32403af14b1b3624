/*
 * Installs one TLS certificate file from the server into AppData/Bin/Cert. Installed versions are
 * tracked in certificates.xml in that directory, which holds one item element per file name. Each
 * item is a verbatim copy of the server list element. ReadLocalVersion looks up the item for
 * Filename, and Update.OutOfDate compares its version with the server's. UpdateAsync downloads the
 * file, replaces or adds the item, rewrites the list and then notifies the system.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ProductUpdater.Items;

internal sealed class TlsCertificatesUpdate : Update, IUpdateType
{
    private readonly ISystemAccessor _systemAccessor;
    /// <summary>
    /// The server's list element is kept so that it can be stored as the installed record; its
    /// version child becomes the local version on the next read.
    /// </summary>
    private readonly XElement UpdateElement;
    private string LocalVersionFile => Path.Combine(TargetDirectory, "certificates.xml");

    public Utilities.UpdateType UpdateType { get; set; }

    public TlsCertificatesUpdate(ILogger<TlsCertificatesUpdate> log, XElement element, ISystemAccessor systemAccessor) : base(log, element)
    {
        _systemAccessor = systemAccessor;
        TargetDirectory = Path.Combine(systemAccessor.AppDataPath, "Bin", "Cert");
        UpdateType = UpdateTypeUtilites.GetUpdateType(element.Element("type")?.Value);
        UpdateElement = element;
    }

    public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler updateService)
    {
        Category = category;
        // Reset first, so that a missing file or item leaves the version null, which
        // Update.OutOfDate treats as out of date.
        LocalVersion = null;
        var localFile = GetUpdateDocument();
        var localItem = GetCurrentFileElement(localFile);
        if (localItem != null)
        {
            LocalVersion = localItem.Element("version").Value;
        }
    }

    public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        // Rejects a server-supplied file name such as "../x" that would resolve outside the
        // certificate directory.
        var updateFilename = CombineInside(TargetDirectory, Filename);

        await updater.LoadBinaryFileAsync($"{Category}/{Filename}", updateFilename, cancellationToken).ConfigureAwait(false);

        var certificates = GetUpdateDocument();
        var item = GetCurrentFileElement(certificates);
        if (item != null)
        {
            // Replacing the item keeps a single record per file name. The lookup ignores case, so
            // "A.pem" replaces the record for "a.pem".
            item.ReplaceWith(UpdateElement);
        }
        else
        {
            certificates.Root.Add(UpdateElement);
        }

        // The list is rewritten only after the download has finished, so a failed download leaves
        // the old version record in place.
        File.WriteAllText(LocalVersionFile, certificates.ToString());

        LocalVersion = ServerVersion;
        _systemAccessor.NotifySipSertificatesUpdate();
    }

    private static string CombineInside(string baseDir, string relativePath)
    {
        var path = Path.Combine(baseDir, relativePath);
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        // The path escapes the base directory when the relative result is "..", starts with "../",
        // or is rooted, as happens on another drive.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new UpdateException($"The path '{relativePath}' is outside of '{baseDir}'");
        }

        return path;
    }

    private XDocument GetUpdateDocument() 
        => File.Exists(LocalVersionFile) ? XDocument.Load(LocalVersionFile) : new XDocument(new XElement("doc"));

    private XElement GetCurrentFileElement(XDocument doc)
    {
        // The first matching item wins. An item without a fileName child throws
        // NullReferenceException here.
        return doc.Root.Elements("item")
            .FirstOrDefault(item => item.Element("fileName").Value.Equals(Filename, StringComparison.OrdinalIgnoreCase));
    }
}
