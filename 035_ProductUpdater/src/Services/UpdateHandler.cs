/*
 * Loads update files from the update server at DOWNLOADS_URL: text through the registered
 * IUpdateDefinitionProvider (cached), XML parsed from that text, and binaries streamed to a local
 * target in chunks, checked against an MD5 hash when one is given. Local templates live under the
 * phone system's HTTP folder.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml.Linq;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using ProductUpdater.Utilities;

namespace ProductUpdater.Services;

public class UpdateHandler : IUpdateHandler
{
    private readonly IUpdateDefinitionProvider _definitionProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISystemAccessor _systemAccessor;
    private readonly ILogger<UpdateHandler> _log;

    public UpdateHandler(IUpdateDefinitionProvider definitionProvider, IHttpClientFactory httpClientFactory, ISystemAccessor systemAccessor, ILogger<UpdateHandler> log)
    {
        _definitionProvider = definitionProvider;
        _httpClientFactory = httpClientFactory;
        _systemAccessor = systemAccessor;
        _log = log;
    }

    /// <summary>
    /// Every request is resolved against this address, read from the system accessor on each
    /// access.
    /// </summary>
    public Uri BaseAddress => _systemAccessor.DefaultUri;

    public string LocalTemplateDir => Path.Combine(HttpDir, "Templates");

    public string HttpDir => _systemAccessor.HttpFolder;

    /// <summary>
    /// Text downloads go through the definition provider, not through the HttpClient used for
    /// binaries, so the provider's caching and headers apply.
    /// </summary>
    public Task<string> LoadFileAsync(string relativeName, MediaTypeWithQualityHeaderValue acceptHeader, CancellationToken cancellationToken)
        => _definitionProvider.Download(BaseAddress, relativeName, acceptHeader, cancellationToken);

    /// <summary>
    /// The text is always requested as text/xml and then parsed with SafeXDocument.
    /// </summary>
    public async Task<XDocument> LoadXmlAsync(string relativeName, CancellationToken cancellationToken)
        => SafeXDocument.Parse(await LoadFileAsync(relativeName, new MediaTypeWithQualityHeaderValue("text/xml"), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The body is streamed into target in buffers of chunk bytes and hashed on the way, so the
    /// file is read only once. A null or empty md5hash skips the check.
    /// </summary>
    public async Task LoadBinaryFileAsync(string relativeName, string target, CancellationToken cancellationToken, string md5hash = null, int chunk = 65536)
    {
        var requestUri = DefaultUpdateDefinitionProvider.CombineUri(BaseAddress, relativeName);
        _log.LogInformation("Downloading {RequestUri} to {Target}", requestUri, target);
        using var client = _httpClientFactory.CreateClient();
        // A missing, non-numeric, zero or negative DownloadTimeout keeps the client's default
        // timeout.
        if (int.TryParse(_systemAccessor.DownloadTimeout, out var seconds) && seconds > 0)
            client.Timeout = TimeSpan.FromSeconds(seconds);
        // ResponseHeadersRead returns as soon as the headers arrive, so a large body is streamed
        // rather than buffered in memory.
        using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"Server returned '{response.StatusCode}' when '{requestUri}' was requested");

        // GetFullPath resolves a relative target against the current directory before its folder
        // is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(target));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        using var md5 = MD5.Create();
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var file = File.Create(target))
        {
            var buffer = new byte[chunk];
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Only the bytes actually read are hashed and written, so a short last read does
                // not add stale buffer content.
                md5.TransformBlock(buffer, 0, read, null, 0);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }
        // Closes the hash after the file streams are disposed. md5.Hash is not set until this
        // call.
        md5.TransformFinalBlock([], 0, 0);
        // ToHexString gives upper case and the expected hash is trimmed, with case ignored.
        // Example: " d41d8cd9... " matches "D41D8CD9...". On a mismatch the file is deleted before
        // the throw, so no unverified file remains.
        if (!string.IsNullOrEmpty(md5hash) && !string.Equals(Convert.ToHexString(md5.Hash!), md5hash.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new UpdateException($"MD5 hash of '{requestUri}' does not match");
        }
    }
}
