/*
 * Serves a POST endpoint that lists the subfolders of a path on one of several storage backends
 * (the host's local disk, a Docker path, a Google Cloud bucket or SharePoint) so a client can
 * browse for a folder. GetDirectoryInfo picks the backend from the request's Filesystem value and
 * passes the path to a matching helper. Each helper returns an XSystemDirectory holding the
 * normalized path and the names of its child folders. The Local and SharePoint branches retry once
 * with a default location when the first listing throws. Any other exception becomes a problem
 * response carrying its message.
 */
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Validators;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.SharePoint;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("xapi/v1")]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Directory")]
    public sealed class SystemDirectoryController : ODataController
    {
        /// <summary>
        /// Used to check whether the system is hosted and to read stored location settings.
        /// </summary>
        readonly IPhoneSystem system;
        readonly IFilesystemFactory filesystemFactory;
        /// <summary>
        /// Invoked on every SharePoint listing to obtain a file system instance.
        /// </summary>
        readonly Func<SharePointFileSystem> sharePointFactory;

        /// <summary>
        ///     Class constructor
        /// </summary>
        /// <param name="phoneSystem">The PhoneSystem object</param>
        /// <param name="filesystemFactory">The filesystem factory</param>
        /// <param name="serviceClientFactory">The factory for SharePoint service client</param>
        public SystemDirectoryController(IPhoneSystem phoneSystem, IFilesystemFactory filesystemFactory, Func<SharePointFileSystem> serviceClientFactory)
        {
            system = phoneSystem;
            this.filesystemFactory = filesystemFactory;
            sharePointFactory = serviceClientFactory;
        }

        /// <summary>
        ///     Gets the directory structure of the local (where the system is running) or SharePoint file system
        /// </summary>
        /// <param name="parameters">The directory parameters</param>
        [HttpPost("GetDirectoryInfo")]
        public IActionResult GetDirectoryInfo([Required, FromODataBody] XDirectoryParameters parameters)
        {
            // Local browsing is refused with 400 when the system reports itself as hosted; the
            // Docker branch, which also lists local paths, is not covered by this check.
            if (parameters.Filesystem == FileSystemType.Local && system.IsHosted3CX())
                return BadRequest();

            try
            {
                switch (parameters.Filesystem)
                {
                    case FileSystemType.Local:
                        try
                        {
                            // If listing the requested path throws, for example for a missing
                            // directory, DefaultLocalPath is listed instead; if that also throws,
                            // the outer catch turns it into a Problem response.
                            return Ok(DirectoryListLocal(parameters.Path));
                        }
                        catch
                        {
                            // invalid path, try to use the default path
                            return Ok(DirectoryListLocal(LocationSettings.DefaultLocalPath));
                        }

                    // Uses the same local listing but has no fallback, so a bad path goes straight
                    // to the Problem response.
                    case FileSystemType.Docker:
                        return Ok(DirectoryListLocal(parameters.Path));

                    case FileSystemType.GoogleCloud:
                        var ms = new ModelStack(ModelState);

                        // When the request carries no credentials JSON, the stored GbJson setting
                        // is used; if none is stored either, a model error is added under the Json
                        // key and 400 is returned with ModelState.
                        if (string.IsNullOrEmpty(parameters.Json))
                        {
                            var settings = LocationSettings.Read(system, false);

                            // try to autodetect google bucket authentication Json file
                            if (string.IsNullOrEmpty(settings.GbJson))
                            {
                                ms.AddModelError(nameof(parameters.Json),
                                    "WARNINGS.XAPI.REQUIRED");
                                return BadRequest(ModelState);
                            }

                            // Overwrites the request value so the listing below uses the stored
                            // credentials.
                            parameters.Json = settings.GbJson;
                        }

                        return Ok(DirectoryListGBucket(parameters.Path!, parameters.Json));

                    case FileSystemType.SharePoint:
                        try
                        {
                            // On any failure, retries with an empty path.
                            return Ok(DirectoryListSharePoint(parameters.Path!));
                        }
                        catch
                        {
                            // invalid path, try to use the default path
                            return Ok(DirectoryListSharePoint(""));
                        }

                    // Any other FileSystemType value gets a 400.
                    default:
                        return BadRequest();
                }
            }
            catch (Exception e)
            {
                return Problem(e.Message);
            }
        }

        /// <summary>
        ///     Gets the directory structure of the local file system.
        /// </summary>
        /// <param name="path">The directory path</param>
        static XSystemDirectory DirectoryListLocal(string path)
        {
            // Null becomes empty, and surrounding whitespace is removed before the top-level
            // checks.
            path = (path ?? "").Trim();

            if (path.Length == 0 || path == "/" || path == "\\")
            {
                // windows: return a list of existing drives
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // try to detect existing drives
                    var drives = new List<string>();
                    // Probes letters A through Z and keeps the ones Directory.Exists accepts; with
                    // only C: and D: present, Dirs is ["C:", "D:"] and Path is empty.
                    for (var c = 'A'; c <= 'Z'; c++)
                    {
                        var drive = $"{c}:";

                        if (Directory.Exists(drive))
                            drives.Add(drive);
                    }

                    return new XSystemDirectory
                    {
                        Path = "",      // UI needs this
                        Dirs = drives.ToArray()
                    };
                }

                // Non-Windows hosts list the filesystem root for a top-level request.
                path = "/";         // unix, use root
            }

            // make sure path starts with '/' in linux
            if (OperatingSystem.IsLinux() && !path.StartsWith('/'))
                path = "/" + path;

            // make sure path ends in '/' (windows also accepts '\') 
            if (path[path.Length - 1] != '/' && path[path.Length - 1] != '\\')
                path += "/";

            // By this point a Linux path has a leading '/' and every path has a trailing
            // separator, so "home/user" becomes "/home/user/". Only the last name segment of each
            // subdirectory is returned, not its full path, and a missing directory throws to the
            // caller.
            var dirs = Directory.EnumerateDirectories(path)
                .Select(Path.GetFileName)
                .ToArray();

            // Path echoes the normalized path so the client can append a chosen folder name for
            // the next request.
            return new XSystemDirectory
            {
                Path = path,
                Dirs = dirs.ToArray()!
            };
        }

        // list SharePoint folders
        XSystemDirectory DirectoryListSharePoint(string path)
        {
            // Leading and trailing slashes are removed, so "/Shared/Docs/" becomes "Shared/Docs".
            path = (path ?? string.Empty).Trim('/');
            // A fresh instance is taken from the factory on each call.
            var ssfs = sharePointFactory();
            var subFolders = ssfs.OpenFolder(path).GetSubfolders();

            return new XSystemDirectory
            {
                Path = path,
                Dirs = subFolders.ToArray()
            };
        }

        // list google cloud folders
        XSystemDirectory DirectoryListGBucket(string path, string json)
        {
            // Same slash trimming as the SharePoint helper; the trimmed path is both stored as
            // GbPath and opened.
            path = (path ?? string.Empty).Trim('/');

            var ls = new LocationSettings
            {
                FileSystemType = FileSystemType.GoogleCloud,
                GbJson = json,
                GbPath = path
            };

            // The file system is built from settings assembled from the request values rather than
            // from the saved configuration.
            var fs = filesystemFactory.CreateFileSystem(ls);
            var subFolders = fs.OpenFolder(path).GetSubfolders();

            return new XSystemDirectory
            {
                Path = path,
                Dirs = subFolders.ToArray()
            };
        }
    }
}
