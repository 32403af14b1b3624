/*
 * Keeps the web client in Data/Http, next to AppData, up to date. The server XML names a zip file
 * and a version, and the local version is read from and written back to ISystemAccessor.
 * UpdateAsync downloads the zip and moves the current wwwroot/webclient to a backup before
 * extracting. On success it deletes the backup; on failure it restores the backup and rethrows.
 * The zip is always deleted afterwards. Versions are compared with VersionStringComparer, not as
 * integers.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Items
{
    internal sealed class WebclientUpdate : UpdateSubject
    {
        private readonly ISystemAccessor _systemAccessor;
        public string ZipFile { get; set; }

        public WebclientUpdate(ILogger<WebclientUpdate> log, ISystemAccessor systemAccessor) : base(log)
        {
            _systemAccessor = systemAccessor;
            TargetDirectory = Path.Combine(systemAccessor.AppDataPath, "..", "Data", "Http");
        }

        /// <summary>
        /// Needs full update
        /// </summary>
        public override bool OutOfDate
        {
            // With no server version the item is never out of date. With no local version it
            // always is; otherwise the order comes from VersionStringComparer.CompareStatic.
            get { return !string.IsNullOrEmpty(ServerVersion) && (string.IsNullOrEmpty(LocalVersion) || VersionStringComparer.CompareStatic(LocalVersion, ServerVersion) < 0); }
        }

        public override void ReadLocalVersion(string baseDir, string category, IUpdateHandler updateService)
        {
            LocalVersion = null;
            LocalVersion = _systemAccessor.WebclientVersion;
        }

        public override async Task ReadServerVersionAsync(IUpdateHandler updater, CancellationToken cancellationToken)
        {
            // Uses RelativeFilename, so Category must be set before this call.
            var doc1 = await updater.LoadXmlAsync(RelativeFilename, cancellationToken).ConfigureAwait(false);
            var root = doc1.Root;
            ServerVersion = root.Element("version")?.Value;
            // UpdateAsync needs this name; if resource_name64 is missing, building the download
            // path throws.
            ZipFile = root.Element("resource_name64")?.Value;
            Description = root.Element("description")?.Value;
            DescriptionLink = root.Element("description_link")?.Value;
            ReadRestriction(root);
        }

        private static string CombineInside(string baseDir, string relativePath)
        {
            var path = Path.Combine(baseDir, relativePath);
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                throw new UpdateException($"The path '{relativePath}' is outside of '{baseDir}'");
            }

            return path;
        }

        /// <summary>
        /// Deletes dest first, because Directory.Move fails when its target exists. If src is
        /// missing, dest is only deleted. Note that the destination comes first in the argument
        /// order.
        /// </summary>
        private static void MoveDirectory(string dest, string src)
        {
            if (Directory.Exists(dest))
            {
                Directory.Delete(dest, true);
            }

            if (Directory.Exists(src))
            {
                Directory.Move(src, dest);
            }
        }

        public override async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
        {
            System.IO.Directory.CreateDirectory(TargetDirectory);
            var updateFilename = CombineInside(TargetDirectory, ZipFile);
            try
            {
                await updater.LoadBinaryFileAsync(Category + "/" + ZipFile, updateFilename, cancellationToken).ConfigureAwait(false);
                using var zip = new FileStream(updateFilename, FileMode.Open, FileAccess.Read);
                // leaveOpen is true because the file stream is disposed by its own using.
                using var archive = new ZipArchive(zip, ZipArchiveMode.Read, true);
                var webclient = Path.Combine(TargetDirectory, "wwwroot", "webclient");
                var backup = Path.Combine(TargetDirectory, "webclient_backup");

                // backup old version
                MoveDirectory(backup, webclient);

                try
                {
                    // unpack new version
                    archive.ExtractToDirectory(webclient);
                    if (Directory.Exists(backup))
                    {
                        Directory.Delete(backup, true);
                    }
                }
                catch (Exception)
                {
                    // got error, restore backup
                    MoveDirectory(webclient, backup);
                    throw;
                }
            }
            finally
            {
                // The downloaded zip is removed whether the install succeeded or failed.
                if (System.IO.File.Exists(updateFilename))
                {
                    System.IO.File.Delete(updateFilename);
                }
            }

            // Stored in the system accessor so that ReadLocalVersion returns the new version on
            // the next check.
            _systemAccessor.WebclientVersion = ServerVersion;
            LocalVersion = ServerVersion;
        }
    }
}
