/*
 * Downloads a text resource from the update server and maps failures onto domain exceptions. Each
 * call creates a fresh client from the factory, sets its base address and Accept header, and reads
 * the whole body as a string. A non-success status throws UpdateException. A timeout and an
 * HttpRequestException both become ServerUnreachableException carrying WarningMessage.
 * Cancellation asked for by the caller is rethrown unchanged. Any other exception, including that
 * UpdateException, is logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Exceptions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ProductUpdater.Services;

public class DefaultUpdateDefinitionProvider : IUpdateDefinitionProvider
{
    internal const string WarningMessage = "WARNINGS.UNABLE_REACH_UPDATES_SERVER";
    internal const string ErrorMessage = "WARNINGS.ERROR_DOWNLOADING_FROM_UPDATES_SERVER";

    public DefaultUpdateDefinitionProvider(ILogger<DefaultUpdateDefinitionProvider> _log, IHttpClientFactory httpClientFactory)
    {
        log = _log;
        this.httpClientFactory = httpClientFactory;
    }

    public async Task<string> Download(Uri baseAddress, string relativeName, MediaTypeWithQualityHeaderValue acceptHeader, System.Threading.CancellationToken cancellationToken)
    {
        using var client = httpClientFactory.CreateClient();
        var requestUri = CombineUri(baseAddress, relativeName);

        try
        {
            // Headers are set on a client made for this call only, so they never accumulate across
            // requests.
            client.BaseAddress = baseAddress;
            client.DefaultRequestHeaders.Accept.Add(acceptHeader);
            var httpResponse = await client.GetAsync(relativeName, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
                throw new UpdateException($"Server returned '{httpResponse.StatusCode}' when '{requestUri}' was requested");
            return await httpResponse.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // HttpClient also throws TaskCanceledException on timeout. Only a cancelled token
            // counts as caller cancellation.
            if (cancellationToken.IsCancellationRequested)
                throw;
            throw new ServerUnreachableException(WarningMessage);
        }
        catch (HttpRequestException)
        {
            throw new ServerUnreachableException(WarningMessage);
        }
        catch (Exception ex)
        {
            log.LogError("Request to {RequestUri} has failed with message ${Message}", requestUri, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Standard Uri resolution applies. An absolute second argument replaces the base entirely, and
    /// a relative one replaces the base's last segment unless the base ends with "/".
    /// </summary>
    internal static Uri CombineUri(Uri baseUri, string relativeOrAbsoluteUri)
    {
        return new Uri(baseUri, relativeOrAbsoluteUri);
    }

    private readonly ILogger<DefaultUpdateDefinitionProvider> log;
    private readonly IHttpClientFactory httpClientFactory;
}
