/*
 * Keeps an in-memory catalogue of firmware sets, keyed by set name and guarded by one lock, and
 * persists it as JSON in the provisioning folder's firmware_new directory. Changes mark the
 * catalogue outdated, and SaveVersions writes it only while that flag is set. Uploaded files sit
 * in firmware_new, and PrepareUpdate publishes a chosen alternative by copying its files into the
 * firmware folder. It then unpacks zips, fills placeholders in patch files and writes the firmware
 * choice into the settings of phones matched by MAC. Deleting an alternative removes its files
 * from both folders and drops the whole set once no alternative is left.
 */
using SOLLAVEX.Configuration;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ExtensionUtils;
using System.IO.Compression;
using SOLLAVEX.Configuration.Templates;
using GenericUtilsNet;
using System.Diagnostics.CodeAnalysis;

namespace _BRIVOLIA.Firmwares
{
    class FirmwareRepository : IFirmwareRepository, IFirmwareManager
    {
        /// <summary>
        /// Used only when saving, so the catalogue file stays readable by hand.
        /// </summary>
        static readonly JsonSerializerOptions IndentedOptions = new JsonSerializerOptions() { WriteIndented = true };
        IPhoneSystem phoneSystem;
        ILogger<FirmwareRepository> logger;

        const string VersionFile = "firmwares.json";
        /// <summary>
        /// Template for the internal Snom config. PrepareUpdate replaces %%firmware%% with the
        /// alternative's file name, and TemplatesFactory.SetProvLinks handles the link placeholder.
        /// </summary>
        const string SnomModel = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<firmware-settings>\r\n<firmware perm=\"\">%%PROVLINKLOCAL%%/firmware/snom/%%firmware%%</firmware>\r\n</firmware-settings>";
        const string SnomModelExternal = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<firmware-settings>\r\n<firmware perm=\"\">%%PROVLINKEXTSEC%%/firmware/snom/%%firmware%%</firmware>\r\n</firmware-settings>";

        /// <summary>
        /// Guards both Locals and Outdated. Monitor is re-entrant, so methods holding it can still
        /// call SaveVersions.
        /// </summary>
        readonly object _outdatedSync;
        /// <summary>
        /// Set by every change to Locals and cleared only after a successful write in SaveVersions.
        /// </summary>
        bool Outdated;

        /// <summary>
        /// Uses the default, case-sensitive key comparer, so names differing only in case are
        /// separate sets.
        /// </summary>
        readonly Dictionary<string, Firmware> Locals;

        public FirmwareRepository(IPhoneSystem phoneSystem, ILogger<FirmwareRepository> logger)
        {
            this.phoneSystem = phoneSystem;
            this.logger = logger;
            _outdatedSync = new object();
            Locals = new();
        }

        public Firmware[] Firmwares
        {
            get
            {
                lock (_outdatedSync)
                {
                    // Returns a copy so callers can enumerate it without holding the lock while
                    // other threads change the catalogue.
                    return Locals.Values.ToArray();
                }
            }
        }

        public void Update(Firmware firmware)
        {
            lock (_outdatedSync)
            {
                // Adds or replaces the set by name. Nothing is written until SaveVersions is
                // called.
                Locals[firmware.Name] = firmware;
                Outdated = true;
            }
        }

        public bool Delete(Firmware firmware)
        {
            lock (_outdatedSync)
            {
                // Matches by name only. Files on disk stay, and the change is not saved here.
                if (Locals.Remove(firmware.Name))
                {
                    Outdated = true;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public void DeleteAll()
        {
            lock (_outdatedSync)
            {
                var newPath = GetPathToNewFirmwareFolder();
                var oldPath = GetPathToFirmwareFolder();
                if (Directory.Exists(newPath))
                {
                    Directory.Delete(newPath, true);
                }

                if (Directory.Exists(oldPath))
                {
                    Directory.Delete(oldPath, true);
                }

                Locals.Clear();
                Outdated = true;
                // This write still works after the folders are removed, because PathToVersionFile
                // goes through GetPathToNewFirmwareFolder, which recreates the directory.
                SaveVersions();
            }
        }

        private static bool IsValid(Firmware fw)
        {
            // Filename may be empty, but every other listed name, including Subdirectory, must
            // pass the check, since these names are later combined into paths under the
            // provisioning folder.
            if (fw.Downloads.All(Utilities.IsValidFilename)
                && fw.Patches.All(Utilities.IsValidFilename)
                && Utilities.IsValidFilename(fw.Subdirectory)
                && fw.FirmwareAlternatives.All(alt => Utilities.IsValidFilename(alt.Filename))
                && (string.IsNullOrEmpty(fw.Filename) || Utilities.IsValidFilename(fw.Filename)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void LoadVersions()
        {
            lock (_outdatedSync)
            {
                try
                {
                    string path = PathToVersionFile;
                    if (!File.Exists(path))
                    {
                        // A missing file leaves the catalogue as it is, with no log entry.
                        return;
                    }
                    logger.LogInformation("Firmwares: loading versions from {File}", path);

                    // Loaded sets are merged into Locals rather than replacing it. If a name
                    // repeats, the later entry wins. Outdated is not set, so loading alone never
                    // rewrites the file.
                    var loaded = JsonSerializer.Deserialize(File.ReadAllText(path), MyJsonContext.Default.ListFirmware) ?? new();
                    foreach (var fw in loaded)
                    {
                        if (!IsValid(fw))
                        {
                            logger.LogWarning("Invalid firmware ignored: {Name}", fw.Name);
                            continue;
                        }
                        Locals[fw.Name] = fw;
                    }
                }
                catch (Exception ex)
                {
                    // Any read or parse failure is only logged, so the service keeps running with
                    // whatever catalogue it had before.
                    logger.LogError("Firmwares: loading versions failed: {Message}", ex.Message);
                }
            }
        }
        public bool HasFirmware(string vendor, string version, string fileName)
        {
            lock (_outdatedSync)
            {
                foreach (var fwFirmware in Locals.Values)
                {
                    if (fwFirmware.Vendor == vendor)
                    {
                        // Vendor, version and file name are all compared exactly, so case matters.
                        if (fwFirmware.GetFirmwares().Any(a => a.Version == version && a.Filename == fileName))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public void SaveVersions()
        {
            lock (_outdatedSync)
            {
                if (Outdated)
                {
                    logger.LogInformation("firmware: saving versions to {PathToVersionFile}", PathToVersionFile);
                    // Note: Saving into temp files is not implemented to keep things simple!
                    var json = JsonSerializer.Serialize(Locals.Values, IndentedOptions);
                    // The file is overwritten in place, so a failure during the write can leave it
                    // truncated. Outdated stays true in that case, and a later call will retry.
                    System.IO.File.WriteAllText(PathToVersionFile, json);
                    Outdated = false;
                }
            }
        }

        private string PathToVersionFile => Path.Combine(GetPathToNewFirmwareFolder(), VersionFile);

        public string GetPathToNewFirmwareFolder(string? vendor = null)
        {
            // With no vendor, combining with an empty string yields the firmware_new root. The
            // directory is created as a side effect, so callers can write into it straight away.
            var path = Path.Combine(phoneSystem.GetProvisioningPath(), "firmware_new", vendor ?? "");
            Directory.CreateDirectory(path);
            return path;
        }

        public string GetPathToFirmwareFolder(string? vendor = null)
        {
            var path = Path.Combine(phoneSystem.GetProvisioningPath(), "firmware", vendor ?? "");
            Directory.CreateDirectory(path);
            return path;
        }

        public Firmware? GetLocalFirmware(string userAgent)
        {
            lock (_outdatedSync)
            {
                // The lookup is by set name, so the user-agent string must equal a name exactly.
                return Locals.TryGetValue(userAgent, out var fw) ? fw : null;
            }
        }

        public static void Unzip(string file)
        {
            var baseDir = Path.GetDirectoryName(Path.GetFullPath(file))!;
            // The trailing separator makes the prefix test reject sibling folders. For example, a
            // base of /p/fw must not accept /p/fw2/x.
            var basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            using (var zip = File.OpenRead(file))
            using (var archive = new ZipArchive(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries. Folders are created on demand
                    // from the file paths instead.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        var filename = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                        // Entry names containing ".." or absolute paths resolve outside the zip's
                        // folder and abort the whole extraction. Files extracted before that point
                        // remain.
                        if (!filename.StartsWith(basePrefix, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException($"Archive entry '{entry.FullName}' is outside of the extraction folder");
                        }
                        var dir = Path.GetDirectoryName(filename)!;
                        Directory.CreateDirectory(dir);
                        // Existing files are overwritten, so publishing the same firmware again
                        // refreshes it.
                        entry.ExtractToFile(filename, true);
                    }
                }
            }
        }

        /// <summary>
        /// This method takes no lock and reads only the set passed in. Files are copied from the
        /// set's subfolder under firmware_new into the same subfolder under firmware.
        /// </summary>
        public void PrepareUpdate(Firmware firmware, string[] MACs, FirmwareAlternative alternative)
        {
            var srcFolder = GetPathToNewFirmwareFolder(firmware.Subdirectory);
            var dstFolder = GetPathToFirmwareFolder(firmware.Subdirectory);

            // Copy "main" file
            File.Copy(Path.Combine(srcFolder, alternative.Filename), Path.Combine(dstFolder, alternative.Filename), true);

            foreach (var download in firmware.Downloads)
            {
                var fnDstFile = Path.Combine(dstFolder, download);
                File.Copy(Path.Combine(srcFolder, download), fnDstFile, true);

                if (download.EndsWith(".zip", StringComparison.Ordinal))
                {
                    // The zip is extracted beside its published copy, inside the subfolder.
                    Unzip(fnDstFile);
                }
            }

            var provSubDir = TemplatesFactory.GetProvSubDir(phoneSystem);
            foreach (var fnPatch in firmware.Patches)
            {
                // Patches are read from the published folder, so each patch must already have been
                // copied there as a download or as the main file. The originals in firmware_new
                // keep their placeholders, so the set can be published again with another
                // alternative.
                var fullPath = Path.Combine(dstFolder, fnPatch);
                StringBuilder txt = new(
                    File.ReadAllText(fullPath, System.Text.Encoding.UTF8)
                );
                txt = TemplatesFactory.SetProvLinks(phoneSystem, txt, ProvType.LocalLan, false, null, null);
                txt = txt.Replace("%%firmware%%", alternative.Filename);
                txt = txt.Replace("%%PROVSUBDIR%%", provSubDir);
                File.WriteAllText(fullPath, txt.ToString(), System.Text.Encoding.UTF8);
            }

            using var disposer = phoneSystem.GetExtensions().GetDisposer();
            foreach (var ext in disposer)
            {
                bool changed = false;
                var list = new List<PhoneDevice>(ext.PhoneDevices);
                foreach (var pl in list)
                {
                    // MACs are matched case-insensitively, so aa:bb and AA:BB select the same
                    // phone.
                    if (MACs.Contains(pl.MAC, StringComparer.OrdinalIgnoreCase))
                    {
                        var localDevice = LocalPhoneDevice.GetPhoneDevice(pl);
                        localDevice.Firmware = alternative.Filename;
                        if (!string.IsNullOrEmpty(firmware.Language))
                        {
                            // An empty language leaves the device's current language unchanged.
                            localDevice.FirmwareLang = firmware.Language;
                        }
                        pl.Settings = localDevice.ToXml();
                        changed = true;
                    }
                }
                if (changed)
                {
                    // The edited copy is assigned back, and Save runs only for extensions where a
                    // phone actually changed.
                    ext.PhoneDevices = list.ToArray();
                    ext.Save();
                }
            }
        }

        public void AddAlternative(string name, string vendor, string filename)
        {
            lock (_outdatedSync)
            {
                // The file name is used for both of the last two values of the alternative, and
                // the first is left empty.
                var alt = new FirmwareAlternative(string.Empty, filename, filename);
                if (Locals.TryGetValue(name, out var firmware))
                {
                    // An existing set gets the alternative appended. Its files and other settings
                    // are kept.
                    Locals[name] = firmware with { FirmwareAlternatives = [.. firmware.FirmwareAlternatives, alt] };
                }
                else
                {
                    string[] downloads = [];
                    // Lower-casing lets a vendor given in any letter case match the Snom constant.
                    var snomVendor = vendor.ToLowerInvariant();
                    if (snomVendor == FirmwareVendors.snom)
                    {
                        var path = GetPathToNewFirmwareFolder(snomVendor);

                        var internalConfig = $"{name}.xml";
                        var externalConfig = $"{name}_external.xml";
                        downloads = [internalConfig, externalConfig];

                        // Both Snom configs are written into firmware_new, overwriting earlier
                        // copies, and the new set lists them as its files so they are published
                        // along with the firmware.
                        File.WriteAllText(Path.Combine(path, internalConfig), SnomModel);
                        File.WriteAllText(Path.Combine(path, externalConfig), SnomModelExternal);
                    }

                    Locals[name] = new Firmware(name, vendor, string.Empty, string.Empty, string.Empty, downloads, downloads, null, snomVendor, [alt]);
                }
                Outdated = true;
                SaveVersions();
            }
        }

        public bool TryFindAlternative(string alternativeKey, [NotNullWhen(true)] out (Firmware Firmware, FirmwareAlternative Alternative)? output)
        {
            lock (_outdatedSync)
            {
                foreach (var firmwareSet in Locals.Values)
                {
                    // Casting to the nullable type makes FirstOrDefault return null when nothing
                    // matches, instead of a default alternative. Keys depend on each set's
                    // Subdirectory, and the first set in dictionary order that matches wins.
                    FirmwareAlternative? s = firmwareSet.FirmwareAlternatives.Cast<FirmwareAlternative?>().FirstOrDefault(alt => alt?.GetAlternativeKey(firmwareSet.Subdirectory) == alternativeKey);
                    if (s != null)
                    {
                        output = (firmwareSet, s.Value);
                        return true;
                    }
                }
            }
            // Reached only when no set holds the key.
            output = null;
            return false;
        }

        /// <summary>
        /// Deletes a file/folder from the provisioning folder in both the proper directory and the one used for new firmware updates
        /// </summary>
        private void DeleteFile(string filename)
        {
            // Missing paths are skipped silently, so deleting something already gone is harmless.
            var prov = phoneSystem.GetProvisioningPath();
            foreach (var directory in new string[] { Path.Combine(prov, "firmware"), Path.Combine(prov, "firmware_new") })
            {
                var path = Path.Combine(directory, filename);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Deletes an alternative from all sets
        /// </summary>
        public void Delete(string alternativeKey)
        {
            lock (_outdatedSync)
            {
                foreach (var firmware in Locals.Values)
                {
                    List<FirmwareAlternative> alternatives = new(firmware.FirmwareAlternatives.Length);
                    foreach (var p in firmware.FirmwareAlternatives)
                    {
                        // The key doubles as a path relative to both firmware folders, and
                        // DeleteFile removes it there.
                        var key = p.GetAlternativeKey(firmware.Subdirectory);
                        if (alternativeKey != key)
                        {
                            alternatives.Add(p);
                        }
                        else
                        {
                            DeleteFile(key);
                        }
                    }

                    if (alternatives.Count != firmware.FirmwareAlternatives.Length)
                    {
                        if (alternatives.Count == 0)
                        {
                            Locals.Remove(firmware.Name);
                            // Union drops duplicate names, so a file listed both as a download and
                            // as a patch, such as a Snom config, is deleted once.
                            var downloads = firmware.Downloads.Union(firmware.Patches);
                            foreach (var file in downloads)
                            {
                                DeleteFile(System.IO.Path.Combine(firmware.Subdirectory, file));
                            }
                        }
                        else
                        {
                            // The set is rebuilt with the remaining alternatives. Other fields are
                            // copied unchanged.
                            Locals[firmware.Name] = firmware with { FirmwareAlternatives = [.. alternatives] };
                        }
                        Outdated = true;
                    }
                }
                // Writes only if some set changed, because SaveVersions checks Outdated.
                SaveVersions();
            }
        }
    }
}
