/*
 * Maps slash-separated paths onto cloud storage, where the first path segment names the bucket and
 * the rest names the object, and carries out file operations there. Every operation makes its own
 * storage client from one context built in the constructor, and most dispose it when they finish.
 * Deletes and existence checks treat a not-found response as absence. Moves copy and then delete.
 * Listing returns only the direct children of a folder whose names match a wildcard pattern.
 */
using _BRIVOLIA.Filesystem.FTP;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.GoogleBuckets
{
    public class GbFileSystem : IFilesystem
    {
        private readonly GbContext _context;
        private readonly ILogger logger;

        public GbFileSystem(ILogger<GbFileSystem> logger, Google.Apis.Http.IHttpClientFactory httpClientFactory, LocationSettings settings)
        {
            _context = new GbContext(settings, httpClientFactory);
            this.logger = logger;
        }

        public string Combine(string path1, string path2)
        {
            return FilesystemUtils.Combine(path1, path2);
        }

        public Stream CreateFile(string filename)
        {
            var storage = _context.CreateStorageClient();
            return new GbFile(logger, storage, filename, FileAccess.Write).GetStream();
        }

        /// <summary>
        /// Leading slashes are stripped and the path is split at the first remaining slash, so
        /// "/recordings/in/a.wav" gives ("recordings", "in/a.wav") and "recordings" gives
        /// ("recordings", ""); null is treated as empty.
        /// </summary>
        public static (string Bucket, string Path) ParsePath(string path)
        {
            if (path == null)
                path = "";
            path = path.TrimStart('/');
            var i = path.IndexOf('/');
            if (i == -1)
                return (path, "");
            return (path.Substring(0, i), path[(i + 1)..]);
        }

        /// <summary>
        /// The object is looked up before it is deleted, and a not-found error is swallowed, so
        /// deleting a missing file completes quietly; other API errors still propagate.
        /// </summary>
        public async Task DeleteAsync(string filename, CancellationToken token)
        {
            using var storage = _context.CreateStorageClient();
            try
            {
                var fileinfo = ParsePath(filename);
                var obj = await storage.GetObjectAsync(fileinfo.Bucket, fileinfo.Path, null, token);
                if (obj != null)
                    await storage.DeleteObjectAsync(obj, null, token);
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
            }
        }

        /// <summary>
        /// A not-found error maps to false, but any other API error is thrown to the caller.
        /// </summary>
        public async Task<bool> FileExistsAsync(string filename, CancellationToken token)
        {
            var info = ParsePath(filename);
            using var storage = _context.CreateStorageClient();
            try
            {
                return null != await storage.GetObjectAsync(info.Bucket, info.Path, null, token);
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public string GetDirectoryName(string path)
        {
            return FilesystemUtils.GetDirectoryName(path);
        }


        /// <summary>
        /// Movement is done by copy and delete, as Buckets do not
        /// support move.
        /// </summary>
        public async Task MoveAsync(string filename1, string filename2, CancellationToken token)
        {
            using var storage = _context.CreateStorageClient();
            var inf1 = ParsePath(filename1);
            // The source metadata is read first so its timestamp can be carried to the copy; a
            // missing source throws here before anything is copied.
            var obj = await storage.GetObjectAsync(inf1.Bucket, inf1.Path, null, token);
            var inf2 = ParsePath(filename2);

            // The destination's custom time is set to the source's custom time, or to its creation
            // time when there is none, so GetFiles reports the original time for the moved file
            // rather than the time of the copy.
            await storage.CopyObjectAsync(inf1.Bucket, inf1.Path, inf2.Bucket, inf2.Path, new CopyObjectOptions()
            {
                ExtraMetadata = new Google.Apis.Storage.v1.Data.Object
                {
                    CustomTimeDateTimeOffset = obj.CustomTimeDateTimeOffset ?? obj.TimeCreatedDateTimeOffset
                },
                RetryOptions = RetryOptions.IdempotentRetryOptions
            },
                token);
            // This runs only after the copy returns, so a failed copy leaves the source in place;
            // if this delete fails, the file exists at both paths.
            await storage.DeleteObjectAsync(obj, null, token);
        }

        public Stream OpenFile(string filename, DownloadOptions? options = null)
        {
            return new GbFile(logger,
                _context.CreateStorageClient(),
                filename,
                FileAccess.Read).GetStream(options);
        }

        public IFolder OpenFolder(string folder)
        {
            return new GbFolder(logger, _context, folder);
        }

        /// <summary>
        /// Only the bucket segment is checked, and "/" is accepted without a call; a bucket that is
        /// not found or is forbidden gives false, and other errors propagate.
        /// </summary>
        public async Task<bool> ValidatePath(string path, CancellationToken token)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (path == "/")
                return true;

            using var sc = _context.CreateStorageClient();
            try
            {
                var (bucket, _) = ParsePath(path);
                // The loop only forces the first list request and stops at the first object, so
                // large buckets are not paged through; an empty bucket still counts as valid.
                await foreach (var d in sc.ListObjectsAsync(bucket).WithCancellation(token))
                    break;
                return true;
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound || ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return false;
            }
        }

        /// <summary>
        /// As an iterator, this creates the client and starts the listing only when enumeration
        /// begins, and disposes the client when enumeration ends.
        /// </summary>
        public IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
        {
            var findFilesPattern = FindFilesPatternToRegex.Convert(searchpattern);
            using var storage = _context.CreateStorageClient();
            var inf = ParsePath(path);
            // The trailing slash keeps the prefix to this folder's contents: "in" would also match
            // "inbox/x", while "in/" does not.
            if (inf.Path != "" && !inf.Path.EndsWith('/'))
                inf.Path += "/";

            var objects = storage.ListObjects(inf.Bucket, inf.Path, new ListObjectsOptions() { Delimiter = "/" });
            foreach (Google.Apis.Storage.v1.Data.Object ob in objects)
            {
                // The folder prefix is cut off and any name still holding a slash is skipped, so
                // with prefix "in/", "in/a.wav" yields "a.wav" and "in/sub/b.wav" is dropped.
                var name = ob.Name[inf.Path.Length..].TrimStart('/');
                if (name.Contains('/'))
                    continue;

                // The timestamp falls back from custom time to creation time to DateTime.MinValue,
                // and a missing size becomes 0.
                if (findFilesPattern.IsMatch(name))
                    yield return new FileDesc(name,
                        ob.CustomTimeDateTimeOffset ?? ob.TimeCreatedDateTimeOffset ?? DateTime.MinValue,
                        (long?)ob.Size ?? 0);
            }
        }
    }
}
