/*
 * Represents one drive file addressed by path and moves its content over Microsoft Graph.
 * Downloads fetch the item's download URL and read it with plain HTTP range requests, using either
 * one caller-given range or consecutive chunks. Uploads go through a Graph upload session in fixed
 * slices and replace any existing item. GetStream fits these into the IFile stream model through
 * an InvertedStream. For read access, a background task downloads into its writer while the caller
 * reads; for other access, the caller writes while a background task uploads what it reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using _BRIVOLIA.Filesystem.GoogleBuckets;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Threading;
using System;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace _BRIVOLIA.Filesystem.SharePoint
{
    internal class SharePointFile : IFile
    {

        private readonly ILogger logger;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly GraphServiceClient _client;
        private readonly FileAccess _access;
        private bool _closed;

        public string Name { get; }
        public string FullName { get; }
        readonly string _addressableItem;

        public SharePointFile(ILogger logger, IHttpClientFactory httpClientFactory, GraphServiceClient client, string path, FileAccess access)
        {
            this.logger = logger;
            this.httpClientFactory = httpClientFactory;

            _client = client;
            FullName = path;
            Name = Path.GetFileName(path);
            // _addressableItem rebuilds the path from its directory and file name with
            // Path.Combine; a bare name such as "a.zip" stays as it is.
            var folder = Path.GetDirectoryName(path);
            _addressableItem = Name;
            if (!String.IsNullOrEmpty(folder))
                _addressableItem = Path.Combine(folder, _addressableItem);
            _access = access;
        }

        public void Dispose()
        {
            // Dispose only marks the file closed; a second call returns at once, and nothing else
            // is released.
            if (_closed)
                return;
            _closed = true;
        }

        /// <summary>
        /// A new request builder is created on each access.
        /// </summary>
        CustomDriveItemItemRequestBuilder DriveItem => _client.TypedDriveItem(_addressableItem);

        public async Task CopyToAsync(Stream destination, DownloadOptions options, CancellationToken cancellationToken = default)
        {
            // Get download URL for the file
            DriveItem driveItem = await DriveItem.GetAsync(null, cancellationToken);

            // The download URL comes from the item's additional data. A missing item or a missing
            // URL ends the download with an exception before any bytes are written.
            if ((driveItem?.AdditionalData
                    .TryGetValue("@microsoft.graph.downloadUrl", out object downloadUrl)) != true)
                throw new Exception("DownloadURL is not available");
            
            var range = options?.Range;
            // A caller-given Range is sent unchanged in a single request, and the whole response
            // body is copied to destination.
            if (range != null)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl.ToString());
                request.Headers.Range = range;
                using (var myClient = httpClientFactory.CreateClient())
                {
                    HttpResponseMessage response =
                        await myClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    try
                    {
                        response.EnsureSuccessStatusCode();
                        await response.Content.CopyToAsync(destination, cancellationToken);
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }
            else
            {
                // Ranges are inclusive, so each full-chunk request covers ChunkSize + 1 bytes, and
                // the last chunk's end is shortened by one byte per full chunk. With ChunkSize
                // 9,830,400 and a 20,000,000-byte file: 2 full chunks, remainder 339,200,
                // lastChunkSize 339,200 - 2 - 1 = 339,197, giving ranges 0-9,830,400,
                // 9,830,401-19,660,801 and 19,660,802-19,999,999. An empty file gives
                // lastChunkSize -1 and sends no requests.
                long ChunkSize = 1024 * 9600;
                long offset = 0;
                var fileSize = (long)driveItem.Size;
                int numberOfChunks = Convert.ToInt32(fileSize / ChunkSize);
                var lastChunkSize = Convert.ToInt32(fileSize % ChunkSize) - numberOfChunks - 1;
                if (lastChunkSize >= 0)
                    numberOfChunks++;

                using var client = httpClientFactory.CreateClient();
                for (var i = 0; i < numberOfChunks; i++)
                {
                    if (i == numberOfChunks - 1 && lastChunkSize >= 0)
                    {
                        ChunkSize = lastChunkSize;
                    }

                    var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl.ToString());
                    request.Headers.Range = new RangeHeaderValue(offset, ChunkSize + offset);

                    HttpResponseMessage response =
                        await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    try
                    {
                        response.EnsureSuccessStatusCode();
                        await response.Content.CopyToAsync(destination, cancellationToken);
                        // The offset moves past the inclusive range end only after the chunk has
                        // been copied; a failed request leaves the loop through the exception.
                        offset += ChunkSize + 1;
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }
        }

        public Stream GetStream(DownloadOptions options)
        {
            var invertedStream = new InvertedStream(logger, this);
            // Read access returns the reader side. The item's size is fetched synchronously to set
            // Length, and the download runs on a background task that writes into the writer.
            if (_access == FileAccess.Read)
            {
                invertedStream.Reader.MainStream = true;
                var cancelDownload = new CancellationTokenSource();
                // The token source handed to the reader through SetCancelDownload is the same one
                // the background CopyToAsync observes.
                invertedStream.Reader.SetCancelDownload(cancelDownload);

                // Get download URL for the file
                DriveItem driveItem = DriveItem.GetAsync(null).GetAwaiter().GetResult();

                if (driveItem != null)
                {
                    if (driveItem.Size.HasValue)
                    {
                        invertedStream.Length = (long)driveItem.Size;
                    }
                }

                // A download error is logged and set on the stream, so the reader throws it at the
                // end of the data; the writer is disposed when the task ends.
                Task.Run(async () =>
                {
                    using (invertedStream.Writer)
                    {
                        try
                        {
                            await CopyToAsync(invertedStream.Writer, options, cancelDownload.Token);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Network error {Message}", ex.Message);
                            invertedStream.SetException(ex);
                        }
                    }
                });
                return invertedStream.Reader;
            }

            // Any other access returns the writer side, while a background task uploads everything
            // read from the reader. closeEvent, given to the writer through SetCloseWaiter, is set
            // once the upload ends; an upload error is set on the stream first, so closing the
            // writer throws it.
            invertedStream.Writer.MainStream = true;
            var closeEvent = new ManualResetEvent(false);
            invertedStream.Writer.SetCloseWaiter(closeEvent);
            Task.Run(async () =>
            {
                try
                {
                    await CopyFromAsync(invertedStream.Reader);
                }
                catch (Exception ex)
                { invertedStream.SetException(ex); }
                closeEvent.Set();
            });

            return invertedStream.Writer;
        }

        public async Task CopyFromAsync(Stream fileStream, CancellationToken cancellationToken = default)
        {
            var properties = new DriveItemUploadableProperties()
            {
                AdditionalData = new Dictionary<string, object>()
            {
                { "@microsoft.graph.conflictBehavior", "replace" }
            }
            };
            // conflictBehavior "replace" makes the session overwrite any existing item at the same
            // path.
            var sesssion = await _client.TypedUploadSession(_addressableItem).PostAsync(
                new Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession.CreateUploadSessionPostRequestBody
                { Item = properties }, null, cancellationToken);

            const int chunkSize = 1024 * 9600;
            // The stream is uploaded in slices of 9,830,400 bytes (1024 × 9600).
            var lfut = new LargeFileUploadTask<DriveItem>(sesssion, fileStream, chunkSize);
            var totalLength = fileStream.Length;

            // Create a callback that is invoked after each slice is uploaded
            IProgress<long> progress = new Progress<long>(prog =>
            {
            });

            // Upload the file
            var uploadResult = await lfut.UploadAsync(progress, 3, cancellationToken);

            // A failed upload is logged at information level and then raised as an exception.
            if (uploadResult.UploadSucceeded)
            {
                // If the upload was successful, the response object contains the ID
                // for the uploaded DriveItem
                logger.LogInformation("Upload complete, item ID: {Id}", uploadResult.ItemResponse.Id);
            }
            else
            {
                logger.LogInformation("Upload failed");
                throw new Exception("Upload failed");
            }
        }
    }
}
