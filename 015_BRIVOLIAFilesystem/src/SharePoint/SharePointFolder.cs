/*
 * Exposes one SharePoint document-library folder, addressed by a path, through the IFolder
 * contract by sending Microsoft Graph drive-item requests. Each instance keeps only the Graph
 * client, the logger, the HTTP client factory and its own path. Every call builds a fresh request
 * from FullName plus the child name, so no listing is cached. Files are handed out as
 * SharePointFile objects that share the same client and factory, with write access from CreateFile
 * and read access from OpenFile. CreateFile and GetSubfolders block on their Graph requests, while
 * the other calls are async.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace _BRIVOLIA.Filesystem.SharePoint
{
    /// <summary>
    /// MS sharepoint implementation
    /// </summary>
    internal class SharePointFolder : IFolder
    {
        private readonly ILogger logger;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly GraphServiceClient _client;


        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="httpClientFactory"></param>
        /// <param name="client">initialized ms client object</param>
        /// <param name="path">path to a directory (e.g. /opt/brivolia/app/Data/Recordings), no trailing slash</param>
        internal SharePointFolder(ILogger logger, IHttpClientFactory httpClientFactory, GraphServiceClient client, string path)
        {
            this.logger = logger;
            this.httpClientFactory = httpClientFactory;
            _client = client;
            FullName = path;
            // Path.GetFileName takes the last segment, so "/Data/Recordings" gives "Recordings"; a
            // path ending in a slash would leave Name empty.
            Name = Path.GetFileName(FullName);
        }

        /// <inheritdoc cref="IFolder.Name"/>
        public string Name { get; }

        /// <inheritdoc cref="IFolder.FullName"/>
        public string FullName { get; }


        /// <inheritdoc cref="IFolder.CreateFile"/>
        public IFile CreateFile(string name)
        {
            // Only a single name is accepted here: "a/b" or "a\b" throws ArgumentException before
            // any request is sent.
            ThrowIfNotImmediateChild(name);

            void CreateItem()
            {
                var item = FileItem(name);
                GraphServiceClientExtensions
                    .TypedChildren(_client, FullName, null)
                    .PostAsync(item)
                    .GetAwaiter()
                    .GetResult();
            }

            try
            {
                CreateItem();
            }
            catch(ODataError ex) when (ex.ResponseStatusCode is 400 or 401)
            {
                // retry once, the token may have not been refreshed
                CreateItem();
            }

            // The file object is built from the combined path alone and opened for writing, so the
            // caller can fill the empty item just created.
            return new SharePointFile(logger, httpClientFactory, _client, Path.Combine(FullName, name), FileAccess.Write);
        }

        private static DriveItem FileItem(string name)
        {
            // The empty File facet makes Graph create a file rather than a folder. The replace
            // conflict behaviour overwrites an existing item of the same name instead of failing.
            return new DriveItem()
            {
                Name = name,
                File = new FileObject { },
                AdditionalData = new Dictionary<string, object>
                    {
                        {"@microsoft.graph.conflictBehavior", "replace"}
                    }
            };
        }

        /// <inheritdoc cref="IFolder.DeleteFileAsync"/>
        public async Task DeleteFileAsync(string name, CancellationToken token)
        {
            // Errors of any kind, including not found or cancellation, are caught here and the
            // call completes normally.
            try
            {
                await GraphServiceClientExtensions.TypedDriveItem(_client, Path.Combine(FullName,name), null).DeleteAsync(cancellationToken: token);
            }
            catch 
            { 
            }
        }


        /// <inheritdoc cref="IFolder.OpenFile"/>
        public IFile OpenFile(string name)
        {
            return new SharePointFile(logger, httpClientFactory, _client, Path.Combine(FullName, name), FileAccess.Read);
        }


        /// <inheritdoc cref="IFolder.FileExistsAsync"/>
        public Task<bool> FileExistsAsync(string name, CancellationToken token)
        {
            return DriveItemExistsAsync(name, false, token);
        }


        private async Task<bool> DriveItemExistsAsync(string name, bool isFolder, CancellationToken token)
        {
            try
            {
                // Selecting only the file and folder facets is enough to tell the two kinds apart.
                var result = await GraphServiceClientExtensions
                                    .TypedDriveItem(_client, Path.Combine(FullName, name), new string[] { "file", "folder" })
                                    .GetAsync(cancellationToken: token);

                if (result is null)
                    return false;

                // An item counts only if its facet matches the kind asked for: for a folder named
                // "x", FileExistsAsync("x") is false and SubfolderExistsAsync("x") is true.
                return (isFolder && result.Folder is not null) || (!isFolder && result.File is not null);
            }
            catch
            {
                // Any error, a not-found response included, is reported as the item not existing.
                return false;
            }

        }


        /// <inheritdoc cref="IFolder.GetSubfolders"/>
        public IEnumerable<string> GetSubfolders()
        {
            var items = GraphServiceClientExtensions.TypedChildren(_client, FullName, new string[] { "folder", "name" }).GetAsync().GetAwaiter().GetResult();

            var subdirs = new List<string>();

            if(items is not null)
            {
                // The iterator walks the first page and then follows the next-page links, calling
                // the callback once per item; returning true keeps it going through every page.
                PageIterator<DriveItem, DriveItemCollectionResponse>.CreatePageIterator(_client,
                    items,
                    (item) => {

                        if (item.Folder is not null && item.Name is not null)
                            subdirs.Add(item.Name);
                        return true;

                        }).IterateAsync().GetAwaiter().GetResult();
            }


            return subdirs;
       }


        private static void ThrowIfNotImmediateChild(string name)
        {
            if (name.Contains('/') || name.Contains('\\'))
                throw new System.ArgumentException(name);
        }

        /// <inheritdoc cref="IFolder.CreateSubfolderAsync"/>
        public async Task<IFolder> CreateSubfolderAsync(string name, CancellationToken token)
        {
            // Both separators split the path and empty parts are dropped, so "a//b/" yields the
            // levels "a" and "b".
            var levels = name.Split(new char[] { '/', '\\' }, System.StringSplitOptions.RemoveEmptyEntries);

            string currentPath = "";

            foreach(var subfolder in levels)
            {
                var nextLevel = Path.Combine(currentPath, subfolder);
                // Each level is checked relative to this folder. For "a/b", "a" is looked up first
                // and created under FullName if missing, then "a/b" is created under FullName/a,
                // so parents always exist before their children.
                if (!await SubfolderExistsAsync(nextLevel, token))
                {
                    // The fail conflict behaviour makes the POST throw if an item of that name
                    // already exists, for example a file, which the folder-only existence check
                    // does not count.
                    var folder = new DriveItem()
                    {
                        Name = subfolder,
                        Folder = new Folder { },
                        AdditionalData = new Dictionary<string, object>
                        {
                            {"@microsoft.graph.conflictBehavior", "fail"}
                        }
                    };

                    await GraphServiceClientExtensions
                        .TypedChildren(_client, Path.Combine(FullName, currentPath), null)
                        .PostAsync(folder,cancellationToken: token);
                }
                currentPath = nextLevel;
            }
            // The returned path uses name as given, not the cleaned levels.
            return new SharePointFolder(logger, httpClientFactory, _client, Path.Combine(FullName, name));
        }

        /// <inheritdoc cref="IFolder.DeleteSubfolderAsync"/>
        public async Task DeleteSubfolderAsync(string name, CancellationToken token)
        {

            // Unlike DeleteFileAsync, errors from this delete reach the caller.
            var folder = GraphServiceClientExtensions.TypedDriveItem(_client, Path.Combine(FullName, name), new string[] { "folder" });
            if (folder is not null)
                await folder.DeleteAsync(cancellationToken: token);
        }

        /// <inheritdoc cref="IFolder.SubfolderExistsAsync"/>
        public Task<bool> SubfolderExistsAsync(string name, CancellationToken token)
        {
            return DriveItemExistsAsync(name, true, token);
        }

        /// <inheritdoc cref="IFolder.OpenSubfolder"/>
        public IFolder OpenSubfolder(string name)
        {
            // No request is made; the subfolder is only a path until it is used.
            return new SharePointFolder(logger, httpClientFactory, _client, Path.Combine(FullName, name));
        }
    }
}
