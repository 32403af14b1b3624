/*
 * Implements the filesystem interface over a Microsoft Graph drive, where all paths are relative
 * to the drive root. Existence checks, deletes and folder opens go through a root SharePointFolder
 * built with an empty path. File reads and writes go through SharePointFile streams, listing pages
 * through a folder's children, and renaming patches the item. Several methods block on Graph calls
 * and run synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Filesystem.FTP;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using System.Text;
using Microsoft.Graph.Drives.Item.Items.Item.Children;
using Microsoft.Graph.Models;
using System.Net.Http;
using Microsoft.Graph.Drives.Item.Items.Item;

namespace _BRIVOLIA.Filesystem.SharePoint
{
    public class SharePointFileSystem : IFilesystem
    {
        private ILogger<SharePointFileSystem> logger;
        private GraphServiceClient _client;
        private IHttpClientFactory httpClientFactory;
        private readonly SharePointFolder _rootFolder;

        public SharePointFileSystem(ILogger<SharePointFileSystem> _logger, GraphServiceClient _client, IHttpClientFactory _httpClientFactory)
        {
            logger = _logger;
            this._client = _client;
            this.httpClientFactory = _httpClientFactory;
            _rootFolder = new SharePointFolder(logger, httpClientFactory, _client, string.Empty);
        }

        public string Combine(string path1, string path2)
        {
            // "/" stands for the root on either side: Combine("/", "Rec") and Combine("Rec", "/")
            // both give "Rec". A null path1 is treated as empty.
            if (path1 == "/")
                return path2;
            if (path2 == "/")
                return path1;
            return Path.Combine(path1 ?? string.Empty, path2);
        }

        public string GetDirectoryName(string path)
        {
            // Path.GetDirectoryName returns null for a null or root path. That null becomes an
            // empty string, which ChildrenBaseUrl treats as the drive root.
            return Path.GetDirectoryName(path) ?? string.Empty;
        }

        public Task DeleteAsync(string filename, CancellationToken token)
        {
            return _rootFolder.DeleteFileAsync(filename, token);
        }

        public Task<bool> FileExistsAsync(string filename, CancellationToken token)
        {
            return _rootFolder.FileExistsAsync(filename, token);
        }

        public Task<bool> ValidatePath(string path, CancellationToken token)
        {
            return _rootFolder.SubfolderExistsAsync(path, token);
        }

        public IFolder OpenFolder(string folder)
        {
            return _rootFolder.OpenSubfolder(folder);
        }

        public Stream CreateFile(string filename)
        {
            // The parent folder is built from the path's directory part. The returned stream is
            // the one GetStream gives for the created file with no download options.
            var folder = new SharePointFolder(logger, httpClientFactory, _client, GetDirectoryName(filename));
            return folder.CreateFile(Path.GetFileName(filename)).GetStream(null);
        }

        public Stream OpenFile(string filename, DownloadOptions options = null)
        {
            // The file has read access, so GetStream returns the reader side, fed by a background
            // download.
            var file = new SharePointFile(logger, httpClientFactory, _client, filename, FileAccess.Read);
            return file.GetStream(options);
        }

        public IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
        {
            // The search pattern is turned into a regex once and then matched against each item
            // name.
            var regex = FindFilesPatternToRegex.Convert(searchpattern);

            // Only the first page is fetched here. The PageIterator follows any further pages, and
            // the callback's true result keeps it going to the last one.
            DriveItemCollectionResponse response = _client.TypedChildren(path).GetAsync().GetAwaiter().GetResult();
            var ret = new List<FileDesc>();
            if (response != null)
            {
                PageIterator<DriveItem, DriveItemCollectionResponse>.CreatePageIterator(
                    _client,
                    response,
                    (item) =>
                    {
                        // Folders have no File facet and are skipped. A missing creation time or
                        // size falls back to DateTimeOffset.MinValue or 0, and the last FileDesc
                        // value is the download URL, or null.
                        if ((item.File != null) && (item.Name != null) &&
                            regex.IsMatch(item.Name))
                        {
                            item.AdditionalData.TryGetValue(
                                "@microsoft.graph.downloadUrl",
                                out object sharepointId);

                            ret.Add(new FileDesc(item.Name, item.CreatedDateTime ?? DateTimeOffset.MinValue, item.Size ?? 0,
                                sharepointId != null ? sharepointId.ToString() : null));
                        }

                        return true;
                    })
                    .IterateAsync().Wait();
            }
            return ret;
        }

        public async Task MoveAsync(string filename1, string filename2, CancellationToken token)
        {
            // Only a rename inside one folder is supported; a move across folders throws
            // NotImplementedException. The PATCH sets the new name with conflictBehavior
            // "replace", so renaming "Rec/a.tmp" to "Rec/a.wav" overwrites any existing "a.wav".
            if (GetDirectoryName(filename1) != GetDirectoryName(filename2))
                throw new NotImplementedException();
            var driveItem = new DriveItem()
            {
                Name = Path.GetFileName(filename2),
                AdditionalData = new Dictionary<string, object>()
            {
                { "@microsoft.graph.conflictBehavior", "replace" }
            }
            };
            await _client.TypedDriveItem(filename1).PatchAsync(driveItem, null, token);
        }
    }
}
