/*
 * Reads and writes objects in Google Cloud Storage. GbContext turns base64-encoded credential JSON
 * from the settings into a full-control scoped credential and keeps a builder that makes new
 * StorageClient instances on demand. GbFile splits its full name into bucket and object path with
 * GbFileSystem.ParsePath. It either copies whole objects directly or returns a pipe-backed stream
 * whose other end is served by a background download or upload task, which disposes the client
 * when it finishes.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Storage.v1;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Filesystem.GoogleBuckets;

public class GbContext
{
  public GoogleCredential Credential { get; }
  private readonly StorageClientBuilder storageClientBuilder;
  private static readonly string[] StorageScopes = { StorageService.Scope.DevstorageFullControl };

  public GbContext(LocationSettings settings, Google.Apis.Http.IHttpClientFactory httpClientFactory)
  {
    // GbJson holds the credential JSON as base64 text; a null or malformed value throws here, so
    // construction fails at once.
    var tokenString = Encoding.UTF8.GetString(Convert.FromBase64String(settings.GbJson!));
    Credential = GoogleCredential.FromJson(tokenString)
      .CreateScoped(StorageScopes)
      .CreateWithHttpClientFactory(httpClientFactory);
    storageClientBuilder = new StorageClientBuilder
    {
      ApplicationName = StaticVersion.UserAgent,
      HttpClientFactory = httpClientFactory,
      Credential = Credential
    };
  }

  /// <summary>
  /// Each call builds a separate client that shares the credential and HTTP client factory; GbFile
  /// disposes the one it receives.
  /// </summary>
  public StorageClient CreateStorageClient()
  {
    return storageClientBuilder.Build();
  }
}

class GbFile : IFile
{
  public string FullName { get; }
  private Microsoft.Extensions.Logging.ILogger logger;
  private StorageClient storageClient;
  private FileAccess access;
  private readonly string Bucket;
  private readonly string Path;

  public GbFile(Microsoft.Extensions.Logging.ILogger logger, StorageClient storageClient, string filename, FileAccess access)
  {
    this.logger = logger;
    this.storageClient = storageClient;
    this.access = access;
    Bucket = GbFileSystem.ParsePath(filename).Item1;
    Path = GbFileSystem.ParsePath(filename).Item2;
    FullName = filename;
  }

  public void Dispose()
  {
    storageClient.Dispose();
  }

  public Task CopyFromAsync(Stream stream, CancellationToken cancellationToken)
  {
    return storageClient.UploadObjectAsync(Bucket, Path, "application/octet-stream", stream, null, cancellationToken);
  }

  public Task CopyToAsync(Stream destination, DownloadOptions? options, CancellationToken cancellationToken)
  {
    return storageClient.DownloadObjectAsync(Bucket, Path, destination,
      new DownloadObjectOptions { Range = options?.Range }, cancellationToken);
  }

  public Stream GetStream(DownloadOptions? options = null)
  {
    // Only FileAccess.Read yields a download stream; Write and ReadWrite both yield an upload
    // stream.
    return access == FileAccess.Read
      ? GetReaderStream(options)
      : GetWriterStream();
  }

  PipeStreamWrapper GetReaderStream(DownloadOptions? options)
  {
    // Fetching metadata first gives the stream its length and throws before any pipe or background
    // task exists; an object without a size is treated as missing.
    var storageFile = storageClient.GetObject(Bucket, Path);
    if (!storageFile.Size.HasValue)
      throw new FileNotFoundException("File " + FullName + " not found");
    var pipe = new PipeStreamer();

    var reader = new PipeStreamWrapper(pipe.Reader, (long)storageFile.Size.Value);
    // The download is bound to the token the reader exposes; cancellation is only logged, while
    // any other failure is also set on the reader.
    var cancellationToken = reader.Token;
    async Task DownloadAsync()
    {
      using var writer = pipe.Writer;
      try
      {
        logger.LogInformation("Downloading {File}, Size = {Size}", FullName, storageFile.Size.Value);
        await storageClient.DownloadObjectAsync(Bucket, Path, pipe.Writer,
          new DownloadObjectOptions { Range = options?.Range },
          cancellationToken);
      }
      catch (OperationCanceledException)
      {
        logger.LogInformation("Download cancelled for {File}", FullName);
      }
      catch (Exception ex)
      {
        logger.LogError("Can't download {File}: {Message}", FullName, ex.Message);
        reader.SetException(ex);
      }
      finally
      {
        // Runs on every outcome, after any exception has already been recorded on the reader.
        reader.Complete();
        storageClient.Dispose();
      }
    }

    // The task is not awaited, so the caller gets the stream at once and reads while the download
    // fills the pipe.
    Task.Run(DownloadAsync);
    return reader;
  }

  PipeStreamWrapper GetWriterStream()
  {
    var pipe = new PipeStreamer();

    var writer = new PipeStreamWrapper(pipe.Writer);
    async Task UploadAsync()
    {
      using var reader = pipe.Reader;
      try
      {
        logger.LogInformation("Uploading {File}", FullName);
        // The upload consumes the pipe as the caller writes, and any failure is set on the
        // returned stream through SetException.
        await storageClient.UploadObjectAsync(Bucket, Path, "application/octet-stream", pipe.Reader);
      }
      catch (Exception ex)
      {
        logger.LogError("Can't upload {File}: {Message}", FullName, ex.Message);
        writer.SetException(ex);
      }
      finally
      {
        writer.Complete();
        storageClient?.Dispose();
      }
    }

    Task.Run(UploadAsync);
    return writer;
  }
}
