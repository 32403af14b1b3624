/*
 * Keeps in-memory indexes that map lowercased file names and device secrets to phone provisioning
 * items and to FXS/DECT devices. The indexes are built once on first use and then updated from
 * phone system and device repository events. GetFile matches the last segment of a request path
 * against these indexes and checks the folder part. It then generates the content, or falls back
 * to a static file under Data/Http/Interface. GetFileTrusted matches by extension number instead,
 * with no folder checks and no static fallback. The Initialized Lazy triggers the one-time build
 * and is also the lock that every reader and event handler takes.
 */
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using _BRIVOLIA.SBC;
using ExtensionUtils;

namespace _BRIVOLIA.Provisioning;

using Extension = SOLLAVEX.Configuration.Extension;

public sealed class Provisioning : IDisposable, IProvisioning
{
    private readonly ILogger<Provisioning> logger;
    private readonly ITemplatesFactory TemplatesFactory;
    private readonly IMultiaccountDeviceRepository MultiDevices;
    private readonly IPhoneSystem PhoneSystem;
    private readonly IProvisioningWriter ProvisioningWriter;
    private readonly ISbcItemsManager SbcManager;
    /// <summary>
    /// Runs Initialize once, on first access, and is also the monitor for every read and write of
    /// the dictionaries below.
    /// </summary>
    private readonly Lazy<bool> Initialized;
    /// <summary>
    /// Maps a lowercased file name, or a device secret, to its items. Several extensions may share
    /// a name, and AddItem keeps at most one item per secret and extension number under each name.
    /// </summary>
    private readonly Dictionary<string, List<ProvItem>> FileToProvItems = new();
    /// <summary>
    /// Maps an extension ID to its GetProvId fingerprint, which update events compare to decide
    /// whether to rebuild that extension's items.
    /// </summary>
    private readonly Dictionary<int, string> ExtensionToProvid = new();
    /// <summary>
    /// Maps a lowercased FXS file name, or a device secret as given, to its device; registering the
    /// same key again replaces the earlier device.
    /// </summary>
    private readonly Dictionary<string, MultiaccountDevice> FileToFXS = new();

    public Provisioning(
        ILogger<Provisioning> logger,
        ITemplatesFactory templatesFactory,
        IPhoneSystem phoneSystem,
        IProvisioningWriter provisioningWriter,
        ISbcItemsManager sbcManager,
        IMultiaccountDeviceRepository multiaccountDeviceRepository)
    {
        ProvisioningWriter = provisioningWriter;
        PhoneSystem = phoneSystem;
        this.logger = logger;
        TemplatesFactory = templatesFactory;
        MultiDevices = multiaccountDeviceRepository;
        SbcManager = sbcManager;
        Initialized = new Lazy<bool>(Initialize);
    }

    private static string LegacyAppDataPath => PathUtils.GetAppDataInstancePath();

    internal string ProvSubDir => SOLLAVEX.Configuration.Templates.TemplatesFactory.GetProvSubDir(PhoneSystem);

    /// <summary>
    /// Returns generated or static content, or null. allowed is true only when nothing could be
    /// served, or when an FXS file was requested under a wrong folder and that device has no
    /// secret. file is null on every path.
    /// </summary>
    public (ProvisioningContent? provisioningContent, bool allowed, string? file) GetFile(string virtualPath, string ip)
    {
        // Initialize only returns true; if it throws, Lazy keeps the exception and rethrows it
        // here on every later call.
        if (!Initialized.Value)
            return (null, false, null);

        // The lock is held through lookup and generation, so event handlers cannot change the
        // dictionaries or lists being iterated.
        lock (Initialized)
            return GetFileLocked(virtualPath, ip);
    }

    public ProvisioningContent? GetFileTrusted(string file, string extNum, string ip)
    {
        if (!Initialized.Value)
            return null;

        lock (Initialized)
            return GetFileTrustedLocked(file, extNum, ip);
    }

    /// <summary>
    /// Returns the live dictionary rather than a copy, so the caller also sees later changes made
    /// by event handlers.
    /// </summary>
    public IDictionary<string, List<ProvItem>> GetProvisionFiles()
    {
        if (!Initialized.Value)
            return new Dictionary<string, List<ProvItem>>();

        return FileToProvItems;
    }

    public IDictionary<string, MultiaccountDevice> FxsFiles
    {
        get
        {
            if (!Initialized.Value)
                return new Dictionary<string, MultiaccountDevice>();

            return FileToFXS;
        }
    }

    /// <summary>
    /// Stores the item under the lowercased name, first dropping any item there with the same
    /// secret and extension number, so that re-indexing replaces instead of duplicating. Returns
    /// the key, or null (storing nothing) for a null or empty name.
    /// </summary>
    private string? AddItem(string name, ProvItem item)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var fileName = name.ToLowerInvariant();

        LoggerNet.Log.DebugOnly("PRV: File is added into dictionary");
        if (!FileToProvItems.TryGetValue(fileName, out var prov))
            FileToProvItems[fileName] = prov = new List<ProvItem>();
        else
            prov.RemoveAll(x => x.Secret == item.Secret && x.ExtNumber == item.ExtNumber);
        prov.Add(item);

        return fileName;
    }

    /// <summary>
    /// For each device that has a phone template, adds one item per configuration file name, plus
    /// an entry keyed by the device secret. The secret entry lets the static fallback in
    /// GetFileLocked recognise that secret as a path folder. A device without a template is logged
    /// and skipped.
    /// </summary>
    private void AddExtension(Extension ext)
    {
        foreach (PhoneDevice device in ext.PhoneDevices)
        {
            // Files can be generated for all phone types,
            // but config file can be generated only for selected phone template
            PhoneTemplate? template = TemplatesFactory.GetPhoneTemplateOfDevice(device);

            if (template == null)
            {
                logger.LogWarning("PRV: Phone template is not found for device {ProvisioningFilename2}({MAC}), ext.{Number}, template={TemplateFilename}",
                    device.ProvisioningFilename2, device.MAC, ext.Number, device.TemplateFilename);
                continue;
            }

            // ProvisioningContent finds the device again by recomputing this hash, so an item
            // resolves only while the MAC and the three file names stay unchanged.
            var id = device.GetPhoneDeviceId();

            var phoneDevice = LocalPhoneDevice.GetPhoneDevice(device);

            // Uses the entry under this template's name, otherwise the one under "d", and skips
            // entries that have neither. The entry's position becomes FileIndex, which is passed
            // to the writer.
            foreach ((var configTemplate, var index) in template.DeviceConfigFilenameTemplate.Select((configTemplate, index) => (configTemplate, index)))
            {
                if ((configTemplate.TryGetValue(template.Name, out var fileNameTemplate) || configTemplate.TryGetValue("d", out fileNameTemplate)))
                {
                    // Example: the pattern "cfg%%extension_number%%.xml" for extension 101 gives
                    // "cfg101.xml", and the .xml ending later selects XML output.
                    var item = new ProvItem
                    {
                        DeviceId = id,
                        Secret = phoneDevice.Secret,
                        ExtNumber = ext.Number,
                        FileIndex = index,
                        FileName = fileNameTemplate.Replace("%%mac_address%%", device.MAC).Replace("%%extension_number%%", ext.Number)
                    };
                    AddItem(item.FileName, item);
                }
            }

            // usability: add secret path
            if (!string.IsNullOrEmpty(phoneDevice.Secret))
                AddItem(phoneDevice.Secret, new ProvItem { DeviceId = -1, Secret = null, ExtNumber = ext.Number, FileIndex = -1, FileName = null });
        }
        logger.LogDebug("PRV: added prov items for extension {Ext}", ext.Number);
    }

    /// <summary>
    /// Registers every FXS template file name, with %%mac_address%% replaced by the MAC and the
    /// result lowercased, and registers the secret as a key. Without a template, nothing is
    /// registered.
    /// </summary>
    private void AddDevice(MultiaccountDevice device)
    {
        var template = TemplatesFactory.GetFxsTemplate(device);
        
        if (template == null)
        {
            logger.LogWarning("PRV: FXS template is not found for device {Model}({Mac}), brand={Brand}", device.Model, device.MacAddress, device.Brand);
            return;
        }

        foreach (var provFilenameTemplate in template.DeviceProvFiles)
        {
            var fileName = provFilenameTemplate.FileName.Replace("%%mac_address%%", device.MacAddress, StringComparison.Ordinal).ToLowerInvariant();
            LoggerNet.Log.DebugOnly("PRV: added " + fileName + " for FXS " + device.MacAddress);
            FileToFXS[fileName] = device;
        }

        // usability: add secret path
        if (!string.IsNullOrEmpty(device.Secret))
            FileToFXS[device.Secret] = device;
    }

    [SuppressMessage("Usage", "VSTHRD002:Avoid problematic synchronous waits", Justification = "As is")]
    private bool Initialize()
    {
        logger.LogInformation("PRV: Starting to initialize...");
        lock (Initialized)
        {
            SubscribeToEvents();
            using var phoneExtensions = PhoneSystem.GetExtensions().GetDisposer();
            foreach (var ext in phoneExtensions)
            {
                AddExtension(ext);
                ExtensionToProvid.Add(ext.ID, GetProvId(ext));
            }
            foreach (var ext in MultiDevices.GetAll())
            {
                AddDevice(ext);
            }
            logger.LogInformation("PRV: {Count} provisioning files successfully initialized", FileToProvItems.Count);
        }
        return true;
    }

    private void MultiDevices_Updated(object? sender, MultiaccountDeviceNotificationEventArgs e)
    {
        lock (Initialized)
            AddDevice(e.MultiaccountDevice);
    }

    /// <summary>
    /// Rebuilds the file names from the template and the current MAC and removes them, then removes
    /// the secret key. Without a template, only the secret key is removed.
    /// </summary>
    private void MultiDevices_Deleted(object? sender, MultiaccountDeviceNotificationEventArgs e)
    {
        lock (Initialized)
        {
            var template = TemplatesFactory.GetFxsTemplate(e.MultiaccountDevice);
            
            if (template != null)
            {
                foreach (var provFilenameTemplate in template.DeviceProvFiles)
                {
                    var fileName = provFilenameTemplate.FileName.Replace("%%mac_address%%", e.MultiaccountDevice.MacAddress, StringComparison.Ordinal).ToLowerInvariant();
                    FileToFXS.Remove(fileName);
                }
            }
            if (!string.IsNullOrEmpty(e.MultiaccountDevice.Secret))
                FileToFXS.Remove(e.MultiaccountDevice.Secret);
        }
    }

    private void SubscribeToEvents()
    {
        PhoneSystem.Inserted += Root_Updated;
        PhoneSystem.Updated += Root_Updated;
        PhoneSystem.Deleted += Root_Deleted;
        MultiDevices.Updated += MultiDevices_Updated;
        MultiDevices.Deleted += MultiDevices_Deleted;
    }

    /// <summary>
    /// Unsubscribes first, then disposes the repository under the lock, so initialization or a
    /// lookup that is in progress finishes beforehand.
    /// </summary>
    public void Dispose()
    {
        PhoneSystem.Inserted -= Root_Updated;
        PhoneSystem.Updated -= Root_Updated;
        PhoneSystem.Deleted -= Root_Deleted;
        MultiDevices.Updated -= MultiDevices_Updated;
        MultiDevices.Deleted -= MultiDevices_Deleted;
        lock (Initialized)
            MultiDevices.Dispose();
    }

    /// <summary>
    /// Handles only DN entities, and only an ID that was indexed; items are removed by extension
    /// number. Exceptions are logged and not passed to the event source.
    /// </summary>
    private void Root_Deleted(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName != nameof(DN) || e.ConfObject is not DN ext) return;

        try
        {
            lock (Initialized)
            {
                if (ExtensionToProvid.Remove(ext.ID) && DeleteFilesForExtension(ext.Number))
                    logger.LogInformation("PRV: {Count} provisioning files are in dictionary", FileToProvItems.Count);
            }
        }
        catch (Exception ex)
        {
            logger.LogException(ex,"Root_Deleted");
        }
    }

    /// <summary>
    /// Removes this number's items from every file name and reports whether any were removed. Names
    /// whose list becomes empty stay as keys.
    /// </summary>
    private bool DeleteFilesForExtension(string dnNumber)
    {
        var deleted = 0;
        foreach (var item in FileToProvItems)
        {
            deleted += item.Value.RemoveAll(x => x.ExtNumber == dnNumber);
        }
        logger.LogInformation("PRV: deleted {Deleted} prov items for extension {Number}", deleted, dnNumber);
        return deleted > 0;
    }

    /// <summary>
    /// Per device, concatenates the MAC and the three file names, then joins the devices with
    /// commas in list order. Adding, removing or reordering devices, or editing those fields,
    /// changes the result.
    /// </summary>
    private static string GetProvId(Extension ext)
    {
        return string.Join(",", ext.PhoneDevices.Select(x => x.MAC + x.ProvisioningFilename + x.ProvisioningFilename2 + x.TemplateFilename));
    }

    /// <summary>
    /// A new ID is indexed. A known ID with a changed fingerprint has all items for its number
    /// removed and then rebuilt. An unchanged fingerprint leaves the index alone.
    /// </summary>
    private void Root_Updated(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName != nameof(DN) || e.ConfObject is not Extension ext) return;

        try
        {
            lock (Initialized)
            {
                var newId = GetProvId(ext);

                if (!ExtensionToProvid.TryGetValue(ext.ID, out var oldId))
                {
                    ExtensionToProvid.Add(ext.ID, newId);
                    AddExtension(ext);
                }
                else if (newId != oldId)
                {
                    DeleteFilesForExtension(ext.Number);
                    ExtensionToProvid[ext.ID] = newId;
                    AddExtension(ext);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogException(ex,"Root_Updated");
        }
    }

    /// <summary>
    /// With a secret, a path under /provisioning/&lt;secret&gt;/ or /p/&lt;secret&gt;/ passes,
    /// ignoring case. Otherwise the same prefixes must be followed by ProvSubDir, but in secure
    /// mode an item with a secret accepts only that secret.
    /// </summary>
    private bool IsProvisioningFolder(string virtualPath, string? secret)
    {
        string requestPath = virtualPath.Replace('\\', '/');

        // access by secret is always allowed (if defined)
        if (!string.IsNullOrEmpty(secret))
        {
            // Example: with secret s1 and ProvSubDir k, "/p/S1/a.cfg" passes, while "/p/k/a.cfg"
            // passes only when secure provisioning is off.
            if (requestPath.StartsWith("/provisioning/" + secret + "/", StringComparison.OrdinalIgnoreCase)
                || requestPath.StartsWith("/p/" + secret + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // with secure mode access by new key subdir is allowed only with secret, not with legacy sub
            if (PhoneSystem.IsSecureProvisioning()) return false;
        }

        // access by new sudir is allowed for secure systems only without secret (if defined)
        return requestPath.StartsWith("/provisioning/" + ProvSubDir + "/", StringComparison.OrdinalIgnoreCase)
               || requestPath.StartsWith("/p/" + ProvSubDir + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries generated phone files first, then FXS/DECT files, then a static file. An exception in
    /// the first two stages is logged, and the static stage runs next.
    /// </summary>
    private (ProvisioningContent? provisoningContent, bool allowed, string? file) GetFileLocked(string virtualPath, string ip)
    {
        // technical log suppressed to minimize log flood

        var file = Normalize(virtualPath);

        try
        {
            // Generates for the first item whose folder check passes. If none passes, the request
            // is refused without trying a static file.
            if (FileToProvItems.TryGetValue(file, out List<ProvItem>? value))
            {
                foreach (var provItem in value)
                {
                    if (IsProvisioningFolder(virtualPath, provItem.Secret))
                    {
                        logger.LogTrace("PRV: Requested file will be generated");
                        var data = ProvisioningContent(provItem, ip);
                        if (data is null)
                            return (null, false, null);

                        string? fileName = null;
                        return (new ProvisioningContent(new MemoryStream(data), data.Length), false, fileName);
                    }
                }
                logger.LogInformation("PRV: wrong prov subdir specified");
                return (null, false, null);
            }

            if (FileToFXS.TryGetValue(file, out MultiaccountDevice? device))
            {
                // The request is refused; allowed reports whether the device has no secret.
                if (!IsProvisioningFolder(virtualPath, device.Secret))
                {
                    logger.LogInformation("PRV: FXS wrong prov subdir specified");
                    return (null, string.IsNullOrEmpty(device.Secret), null);
                }

                // A missing template throws here; the general catch logs it and the static stage
                // runs.
                var template = TemplatesFactory.GetFxsTemplate(device) ?? throw new Exception("Template not found");
                // Rebuilds the file names to find the matching entry. A key that is only the
                // device secret matches none and falls through to the static stage.
                foreach (var provFilenameTemplate in template.DeviceProvFiles)
                {
                    var fileName = provFilenameTemplate.FileName.Replace("%%mac_address%%", device.MacAddress).ToLowerInvariant();
                    if (file == fileName)
                    {
                        logger.LogTrace("PRV: Requested file will be generated");
                        
                        try
                        {
                            var data = provFilenameTemplate.GenerateFor(device, SbcManager);

                            PhoneSystem.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Information, "Web Manager", 10029,
                                new[] {ip, device.MacAddress,device.Name});
                            return (new ProvisioningContent(new MemoryStream(data), data.Length), false, null);
                        }
                        catch (UnknownSbcAddressException ex)
                        {
                            logger.LogWarning("PRV: FXS/DECT {MacAddress} is behind SBC {SbcName} which has no known local IP yet!", device.MacAddress, ex.SbcName);
                            PhoneSystem.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30041,
                                device.Group, new []{device.MacAddress, "FXS/DECT", ex.SbcName});
                            return (null, false, null);
                        }
                    }
                }
            }
        }
        catch (TemplateException e)
        {
            logger.LogWarning("Template exception: {Message}", e.Message);
        }
        catch (Exception e)
        {
            logger.LogException(e,"GetFileLocked");
        }

        try
        {
            // analyze path
            string filename;
            int subDirIndex;

            // Only /p/ and /provisioning/ paths reach the file system; anything else is refused
            // with allowed false.
            if (virtualPath.StartsWith("/p/", StringComparison.OrdinalIgnoreCase))
                filename = virtualPath[("/p/").Length..];
            else if (virtualPath.StartsWith("/provisioning/", StringComparison.OrdinalIgnoreCase))
                filename = virtualPath[("/provisioning/").Length..];
            else 
                return (null, false, null);

            subDirIndex = filename.IndexOf('/');

            // If the first folder is a key in either index, every occurrence of it in the path
            // becomes ProvSubDir. Example: secret s1 with ProvSubDir k turns "/p/s1/fw.bin" into
            // "/p/k/fw.bin", which is read from Interface/p/k/fw.bin.
            if (subDirIndex != -1)
            {
                string subDir = filename[..subDirIndex];

                if (FileToProvItems.TryGetValue(subDir, out _) ||
                    FileToFXS.TryGetValue(subDir, out _))
                {
                    virtualPath = virtualPath.Replace(subDir, ProvSubDir);
                }
                else if (subDir != ProvSubDir)
                {
                    logger.LogInformation("PRV: Wrong secret for static file");
                }
            }

            // if not static file, then it is wrong field or unallowed file access in secure mode
            var interfaceFolder = Path.GetFullPath(Path.Combine(LegacyAppDataPath, "Data", "Http", "Interface"));
            // GetFullPath resolves ".." segments first, so the containment check applies to the
            // location that is actually read.
            var fileSystemPath = Path.GetFullPath(Path.Combine(interfaceFolder, virtualPath[1..]));

            if (IsInsideFolder(fileSystemPath, interfaceFolder) && File.Exists(fileSystemPath))
            {
                // The returned content owns the open file stream, and the caller disposes it.
                return (new ProvisioningContent(File.OpenRead(fileSystemPath), new FileInfo(fileSystemPath).Length), false, null);
            }
            
            logger.LogInformation("PRV: Requested file is not found in file system");
        }
        catch (Exception e)
        {
            logger.LogException(e,"GetFileLocked");
        }

        return (null, true, null);
    }

    /// <summary>
    /// Picks the first item with this file name and extension number. If generation returns null,
    /// the FXS index is tried next. FXS files are served without folder checks, and a missing
    /// template throws to the caller. Anything not served is reported as event 30040.
    /// </summary>
    private ProvisioningContent? GetFileTrustedLocked(string file, string extNum, string ip)
    {
        var normalizedFile = Normalize(file);

        if (FileToProvItems.TryGetValue(normalizedFile, out List<ProvItem>? value))
        {
            var provItem = value.Find(x => x.ExtNumber == extNum);

            if (provItem != null)
            {
                logger.LogInformation("PRV: Requested file '{File}' will be generated for user {Number}", file, extNum);
                var data = ProvisioningContent(provItem, ip);
                if (data != null)
                    return new ProvisioningContent(new MemoryStream(data), data.Length);
            }
            else
            {
                logger.LogInformation("PRV: Requested file '{File}' belongs to a different extension?", file);
            }
        }

        if (FileToFXS.TryGetValue(normalizedFile, out MultiaccountDevice? device))
        {
            // no secret checks
            var template = TemplatesFactory.GetFxsTemplate(device);
            if (template == null)
            {
                logger.LogWarning("PRV: FXS template not found for {MAC}", normalizedFile);
                throw new Exception("Template not found");
            }
            foreach (var provFilenameTemplate in template.DeviceProvFiles)
            {
                var fileName = provFilenameTemplate.FileName.Replace("%%mac_address%%", device.MacAddress).ToLowerInvariant();
                if (normalizedFile == fileName)
                {
                    logger.LogTrace("PRV: Requested file '{File}' will be generated", file);
                    try
                    {
                        var data = provFilenameTemplate.GenerateFor(device, SbcManager);
                        PhoneSystem.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Information, "Web Manager", 10029,
                            new[] {ip, device.MacAddress, device.Name});
                        return new ProvisioningContent(new MemoryStream(data), data.Length);
                    }
                    
                    catch (UnknownSbcAddressException ex)
                    {
                        logger.LogWarning("PRV: FXS/DECT {MacAddress} is behind SBC {SbcName} which has no known local IP yet!", device.MacAddress, ex.SbcName);
                        PhoneSystem.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30041,
                            device.Group, new []{device.MacAddress, "FXS/DECT", ex.SbcName});
                        return null;
                    }
                }
            }
        }

        logger.LogInformation("PRV: Requested file '{File}' cannot be generated for user {Number}", file, extNum);
        PhoneSystem.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Information, "Web Manager", 30040,
            [ip, normalizedFile]);
        return null;
    }

    /// <summary>
    /// Loads the extension by number and finds the device whose id equals DeviceId, along with its
    /// phone template. The writer then produces the file at FileIndex, as XML for names ending in
    /// .xml and as INI otherwise. Failures and errors return null.
    /// </summary>
    internal byte[]? ProvisioningContent(ProvItem provItem, string ip)
    {
        using var dn = PhoneSystem.GetDNByNumber(provItem.ExtNumber);
        try
        {
            if (dn is Extension ext)
            {
                var device = ProvItem.GetPhoneDevice(provItem.DeviceId, ext);
                var provisioningTemplate = device == null ? null : TemplatesFactory.GetPhoneTemplateOfDevice(device);  
                if (device != null && provisioningTemplate != null)
                {
                    return ProvisioningWriter.GetProvisioningContent(ext, device, provisioningTemplate, provItem.FileIndex,
                        (provItem.FileName?.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ?? false) ? FileFormat.XML : FileFormat.INI,
                        ip);
                }
            }
        }
        catch (TemplateException e)
        {
            logger.LogWarning("TemplateException {Message}", e.Message);
        }
        catch (Exception e)
        {
            logger.LogException(e,"ProvisioningContent");
        }

        return null;
    }

    /// <summary>
    /// Appends a separator before comparing, so a sibling such as Interface2 does not count as
    /// inside. The comparison ignores case.
    /// </summary>
    private static bool IsInsideFolder(string fullPath, string folder)
    {
        var prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the last path segment, lowercased: "/p/k/Phone.CFG" gives "phone.cfg".
    /// </summary>
    private static string Normalize(string file)
    {
        return Path.GetFileName(file).ToLowerInvariant();
    }
}
