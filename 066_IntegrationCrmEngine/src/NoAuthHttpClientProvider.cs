/*
 * Hands out plain HttpClients from the factory, with no authentication and no extra default
 * headers.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Integration.Crm.Engine;

internal class NoAuthHttpClientProvider : IHttpClientProvider
{
    private IHttpClientFactory _httpClientFactory;
    private ILogger<NoAuthHttpClientProvider> _logger;

    public NoAuthHttpClientProvider(IHttpClientFactory httpClientFactory, ILogger<NoAuthHttpClientProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public ProcessingContext? Context { get; set; }

    /// <summary>
    /// Completes synchronously; unlike the other providers it adds no JSON Accept header and reads
    /// no context.
    /// </summary>
    public Task<HttpClient> Create(CancellationToken token)
    {
        _logger.LogDebug("CRM: Creating new HttpClient with no authentication");
        return Task.FromResult(_httpClientFactory.CreateClient());
    }
}
