/*
 * Base update item for XML templates. It is built either empty or from a server list element with
 * fileName, version, name, description and optional image and pbx_version children.
 * ReadLocalVersion reads header/version from the installed file, and ReadServerVersionAsync reads
 * the same from the server copy. OutOfDate compares the two as unsigned integers, and UpdateAsync
 * downloads, validates and writes the template plus its image. Category must be set before
 * RelativeFilename or LocalTarget is used. Every target path is checked to stay inside its base
 * directory.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ProductUpdater.Items
{
    public class Update : IUpdate
    {
        private readonly ILogger<Update> _log;

        public bool Ignore { get; set; }

        public virtual bool OutOfDate
        {
            get
            {
                // A missing local version means the item was never installed, so it always counts
                // as out of date.
                if (string.IsNullOrEmpty(LocalVersion))
                {
                    return true;
                }

                // The local version must be a plain unsigned integer such as "12"; a value like
                // "1.2" throws an UpdateException.
                if (!uint.TryParse(LocalVersion, out var localVersion))
                {
                    throw new UpdateException($"Incorrect local version format of {Name}: '{LocalVersion}'");
                }

                if (!uint.TryParse(ServerVersion, out var serverVersion))
                {
                    // An unparsable or null server version never triggers an update.
                    return false;
                }

                // Compared numerically, so local "9" against server "10" gives true, where an
                // ordinal string comparison would not.
                return localVersion < serverVersion;
            }
        }

        public Guid Guid { get; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DescriptionLink { get; set; }

        public string Image { get; set; }

        public string ServerVersion { get; set; }

        public string LocalVersion { get; set; }

        public string Filename { get; set; }

        public string Category { get; set; }

        /// <summary>
        /// Path.Combine throws ArgumentNullException while Category or Filename is still null.
        /// </summary>
        internal string RelativeFilename => Path.Combine(Category, Filename);

        /// <summary>
        /// Overrides <see cref="IUpdateHandler.LocalTemplateDir"/> if not null
        /// </summary>
        public string TargetDirectory { get; set; }

        public string DownloadLink { get; set; }

        public Version[] PbxVersions => _restriction;

        /// <summary>
        /// Empty until a pbx_version element is read, meaning no pbx restriction.
        /// </summary>
        private Version[] _restriction = Array.Empty<Version>();

        public Update(ILogger<Update> log)
        {
            Guid = Guid.NewGuid();
            _log = log;
        }

        public Update(ILogger<Update> log, XElement element)
        {
            Guid = Guid.NewGuid();
            _log = log;

            Filename = element.Element("fileName").Value;
            ServerVersion = element.Element("version").Value;
            Name = element.Element("name").Value;
            Description = element.Element("description").Value;
            DescriptionLink = element.Element("description_link")?.Value;
            Image = element.Element("image")?.Value;
            ReadRestriction(element);
        }

        /// <summary>
        /// Parses a comma-separated list, so "16.0, 18.2" yields two versions. Entries that fail to
        /// parse are logged and skipped, and null or empty input gives an empty list.
        /// </summary>
        public List<Version> ReadRestrictions(string ver)
        {
            var restrictions = new List<Version>();

            if (string.IsNullOrEmpty(ver))
            {
                return restrictions;
            }

            foreach (var s in ver.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (Version.TryParse(s.Trim(), out var pbxVer))
                {
                    restrictions.Add(pbxVer);
                }
                else
                {
                    _log.LogError("Cannot parse pbx_version of '{Name}' from '{Value}'", Name, s);
                }
            }

            return restrictions;
        }

        public void ReadRestriction(XElement element)
        {
            // A null element is allowed, so a server file without a header leaves the restriction
            // unchanged.
            var p = element?.Element("pbx_version");
            if (p == null)
            {
                return;
            }

            // Replaces any earlier restriction completely rather than merging with it.
            _restriction = ReadRestrictions(p.Value).ToArray();
        }

        public string LocalTarget(string baseDir)
        {
            // TargetDirectory, when set, receives the bare file name and ignores both baseDir and
            // Category.
            if (TargetDirectory != null)
            {
                return CombineInside(TargetDirectory, Filename);
            }

            return CombineInside(baseDir, RelativeFilename);
        }

        /// <summary>
        /// The full path of both sides is compared. A result of "..", a "../" prefix or a rooted
        /// path, such as one on another drive, means the combined path left baseDir and is
        /// rejected.
        /// </summary>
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

        public virtual void ReadLocalVersion(string baseDir, string category, IUpdateHandler updateService)
        {
            // A null category keeps the Category already set, which is what UpdateSubject relies
            // on when it passes null.
            if (category != null)
            {
                Category = category;
            }

            var file = LocalTarget(baseDir);

            // file doesn't exist, the version is not read
            if (!File.Exists(file))
            {
                // LocalVersion keeps whatever value it had before.
                return;
            }

            var doc1 = XDocument.Load(file);
            // Expects root, header and version elements; any of them missing throws
            // NullReferenceException.
            LocalVersion = doc1.Root.Element("header").Element("version").Value;
        }

        public virtual async Task ReadServerVersionAsync(IUpdateHandler updater, CancellationToken cancellationToken)
        {
            // read header from server
            var root = (await updater.LoadXmlAsync(Path.Combine(Category, Filename), cancellationToken).ConfigureAwait(false)).Root;
            var header = root.Element("header");
            // A missing header or version leaves ServerVersion null, which OutOfDate treats as not
            // out of date unless no local version exists.
            ServerVersion = header?.Element("version")?.Value;
            // The pbx_version restriction is taken from the header of the server copy.
            ReadRestriction(header);
        }

        public virtual async Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
        {
            var contents = await updater.LoadFileAsync(RelativeFilename, new MediaTypeWithQualityHeaderValue("text/xml"), cancellationToken).ConfigureAwait(false);

            // Validated before anything is written, so invalid server content never overwrites the
            // installed template.
            if (!Utilities.Utilities.IsValidXml(contents))
            {
                throw new UpdateException($"The file '{RelativeFilename}' is not a valid xml file");
            }

            // LocalTemplateDir is only the fallback base; TargetDirectory takes precedence when it
            // is set.
            var updateFilename = LocalTarget(updater.LocalTemplateDir);

            // create xml dir if not exist
            var destFolder = System.IO.Path.GetDirectoryName(updateFilename);
            System.IO.Directory.CreateDirectory(destFolder);
            System.IO.File.WriteAllText(updateFilename, contents);

            // download image if defined
            if (!string.IsNullOrEmpty(Image))
            {
               // The image is stored beside the template and confined to the template's folder.
               await updater.LoadBinaryFileAsync(Category + "/" + Image, CombineInside(destFolder, Image), cancellationToken).ConfigureAwait(false);
            }

            // Set only after every write has succeeded, so a failure leaves the item still out of
            // date.
            LocalVersion = ServerVersion;
        }

        public virtual bool IsShownInCounter()
        {
            return true;
        }

    }
}
