/*
 * One folder in cloud storage, addressed like the paths of GbFileSystem: the first segment names
 * the bucket, the rest is an object-name prefix. Buckets have no real folders, so a subfolder
 * exists as soon as an object is stored under its prefix: creating or opening one only builds the
 * handle, listing subfolders reads the prefixes one level down, and deleting one deletes every
 * object under its prefix. Each call uses its own storage client; files get theirs and dispose it.
 */
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging;
using System.Net;

namespace _BRIVOLIA.Filesystem.GoogleBuckets
{
    internal class GbFolder : IFolder
    {
        private readonly ILogger logger;
        private readonly GbContext _context;

        public GbFolder(ILogger logger, GbContext context, string path)
        {
            this.logger = logger;
            _context = context;
            FullName = path;
        }

        public string FullName { get; }

        private string PathOf(string name) => FilesystemUtils.Combine(FullName, name);

        /// <summary>
        /// Prefix of the objects inside the folder at path: "" for a bucket's root, else the
        /// object path with one trailing slash.
        /// </summary>
        private static (string Bucket, string Prefix) PrefixOf(string path)
        {
            var (bucket, p) = GbFileSystem.ParsePath(path);
            p = p.Trim('/');
            return (bucket, p == "" ? "" : p + "/");
        }

        public IFile CreateFile(string name)
        {
            return new GbFile(logger, _context.CreateStorageClient(), PathOf(name), FileAccess.Write);
        }

        public IFile OpenFile(string name)
        {
            return new GbFile(logger, _context.CreateStorageClient(), PathOf(name), FileAccess.Read);
        }

        /// <summary>
        /// A file that is not there counts as deleted.
        /// </summary>
        public async Task DeleteFileAsync(string name, CancellationToken cancellationToken)
        {
            var (bucket, path) = GbFileSystem.ParsePath(PathOf(name));
            using var storage = _context.CreateStorageClient();
            try
            {
                await storage.DeleteObjectAsync(bucket, path, null, cancellationToken);
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
            }
        }

        public async Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken)
        {
            var (bucket, path) = GbFileSystem.ParsePath(PathOf(name));
            using var storage = _context.CreateStorageClient();
            try
            {
                return null != await storage.GetObjectAsync(bucket, path, null, cancellationToken);
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public IEnumerable<string> GetSubfolders()
        {
            var (bucket, prefix) = PrefixOf(FullName);
            using var storage = _context.CreateStorageClient();
            var pages = storage.ListObjects(bucket, prefix, new ListObjectsOptions { Delimiter = "/" }).AsRawResponses();
            foreach (var page in pages)
                foreach (var sub in page.Prefixes ?? [])
                    yield return sub[prefix.Length..].TrimEnd('/');
        }

        public Task<IFolder> CreateSubfolderAsync(string name, CancellationToken cancellationToken)
        {
            return Task.FromResult(OpenSubfolder(name));
        }

        public async Task DeleteSubfolderAsync(string name, CancellationToken cancellationToken)
        {
            var (bucket, prefix) = PrefixOf(PathOf(name));
            using var storage = _context.CreateStorageClient();
            var objects = new List<Google.Apis.Storage.v1.Data.Object>();
            await foreach (var obj in storage.ListObjectsAsync(bucket, prefix).WithCancellation(cancellationToken))
                objects.Add(obj);
            foreach (var obj in objects)
                await storage.DeleteObjectAsync(obj, null, cancellationToken);
        }

        public IFolder OpenSubfolder(string name)
        {
            return new GbFolder(logger, _context, PathOf(name));
        }
    }
}
