/*
 * Uploads and deletes objects in Google Cloud Storage. The constructor points the process-wide
 * GOOGLE_APPLICATION_CREDENTIALS variable at a credential file, and StorageClient.Create in each
 * method picks it up as application default credentials. So an instance must exist before any
 * call, and the setting also affects other Google clients in the process. Every method makes its
 * own client and fetches the bucket before touching objects. The delete methods report success as
 * a bool, and an upload returns a public URL built from bucketFqdn and remotePath after granting
 * public read.
 */
using Google.Cloud.Storage.V1;
using System.Net.Http.Headers;

namespace McuRouter
{
    public class GoogleFileUploader
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        public GoogleFileUploader(string authPath)
        {
            // Sets the variable for the whole process, so the last uploader built decides the
            // credentials for all of them.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", authPath);
        }

        public async Task<bool> DeleteDirectoryAsync(string bucketName, string remoteDirectory, CancellationToken token)
        {
            var storage = StorageClient.Create();
            var bucket = await storage.GetBucketAsync(bucketName, cancellationToken: token);
            // The bucket lookup sits outside the try, so its failures reach the caller instead of
            // producing false.
            if (bucket == null)
            {
                throw new Exception("No upload bucket found");
            }
            try
            {
                // The second argument is a name prefix, so every object whose name starts with
                // remoteDirectory is removed, e.g. rec/1 also matches rec/10/a. A failure midway
                // returns false with earlier objects already deleted.
                var objects = storage.ListObjects(bucket.Name, remoteDirectory);
                foreach (var o in objects)
                {
                    MyLog.Info("GCU Deleting " + o.Name);
                    await storage.DeleteObjectAsync(bucket.Name, o.Name, null, token);
                }
                return true;
            }
            catch (Exception ex)
            {
                MyLog.Warn("DeleteDirectoryAsync failed: " + ex.Message);
            }
            return false;
        }

        public async Task<bool> DeleteFileAsync(string bucketName, string remoteFile, CancellationToken token)
        {
            var storage = StorageClient.Create();
            var bucket = await storage.GetBucketAsync(bucketName, cancellationToken: token);
            if (bucket == null)
            {
                throw new Exception("No upload bucket found");
            }

            try
            {
                // A missing object makes GetObject throw rather than return null, so deleting an
                // absent file ends in the catch and returns false.
                var o = storage.GetObject(bucket.Name, remoteFile);
                if (o != null)
                {
                    MyLog.Info("GCU Deleting " + o.Name);
                    await storage.DeleteObjectAsync(bucket.Name, o.Name, null, token);
                }
                return true;
            }
            catch (Exception ex)
            {
                MyLog.Warn("DeleteFileAsync failed: " + ex.Message);
                return false;
            }
        }

        public async Task<string> UploadFileAsync(string bucketName, string localPath, string bucketFqdn, string remotePath, string mimeType, string originalFileName, CancellationToken token, Func<long, long, bool> uploadProgress)
        {
            var storage = StorageClient.Create();

            // Checked before any network call, so a wrong path fails fast.
            if (!System.IO.File.Exists(localPath))
            {
                throw new Exception("GCU File not found: " + localPath);
            }

            System.IO.FileInfo fi = new(localPath);
            long fileSize = fi.Length;

            Progress<Google.Apis.Upload.IUploadProgress> progress = null;
            if (uploadProgress != null)
            {
                // Progress<T> posts callbacks through the synchronization context captured here,
                // or the thread pool, so uploadProgress may run after the upload returns. Its bool
                // result is ignored, and the total is always the file length.
                progress = new Progress<Google.Apis.Upload.IUploadProgress>(p =>
                {
                    _ = uploadProgress(p.BytesSent, fi.Length);
                });
            }

            // Find the upload bucket
            var bucket = await storage.GetBucketAsync(bucketName);
            if (bucket == null)
            {
                throw new Exception("No upload bucket found");
            }

            // The fallback also turns on the attachment header below whenever an original file
            // name is given.
            if (string.IsNullOrEmpty(mimeType))
            {
                mimeType = "application/octet-stream"; // generic binary fallback
            }
            // The file could be anything so default mime type "application/octet-stream"
            using (var f = System.IO.File.OpenRead(localPath))
            {
                // The token cancels the upload itself, but the bucket lookup above does not get
                // it.
                await storage.UploadObjectAsync(bucket.Name, remotePath, mimeType, f, null, token, progress);

                // Reads the stored object back so the header and ACL changes can be sent in one
                // UpdateObject call.
                var obj = storage.GetObject(bucket.Name, remotePath);

                // Optional: ContentDisposition supportato (non è metadata ma campo)
                if (mimeType == "application/octet-stream" && !string.IsNullOrEmpty(originalFileName))
                {
                    // Double quotes become backticks so the header value stays well formed, e.g.
                    // my "q".bin is sent as filename my `q`.bin.
                    obj.ContentDisposition = $"attachment; filename=\"{originalFileName.Replace('"', '`')}\"";
                }

                // ReSharper disable once ConditionalAccessQualifierIsNonNullableAccordingToAPIContract
                obj.Acl ??= [];

                // Assegna ad allUsers il permesso di sola lettura tramite PredefinedAcl
                storage.UpdateObject(obj, new UpdateObjectOptions()
                {
                    PredefinedAcl = PredefinedObjectAcl.PublicRead
                });
                // The URL is a plain concatenation, so remotePath needs a leading slash or the
                // host and path run together.
                MyLog.Info("GCU File Uploaded: " + remotePath + " mimeType=" + mimeType);
                return "https://" + bucketFqdn + remotePath;
            }
        }
    }
}
