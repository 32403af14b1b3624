/*
 * Builds an HttpClient that sends a Basic Authorization header and asks for JSON. The credentials
 * come from the template's single authentication value, evaluated through the context.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Integration.Crm.Engine;

internal class BasicAuthHttpClientProvider :  IHttpClientProvider
{
    private ILogger<BasicAuthHttpClientProvider> _logger;
    private ProtocolAuthentication _authentication;
    private IHttpClientFactory _httpClientFactory;

    public BasicAuthHttpClientProvider(ProcessingContext context, ProtocolAuthentication authentication, IHttpClientFactory httpClientFactory, ILogger<BasicAuthHttpClientProvider> logger)
    {
        Context = context;
        _authentication = authentication;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public ProcessingContext? Context { get; set; }

    public Task<HttpClient> Create(CancellationToken token)
    {
        _logger.LogDebug("CRM: Creating new HttpClient for Basic authentication");
        var httpClient = _httpClientFactory.CreateClient();

        // Zero values or several values are rejected on every call, and so is a missing context.
        if (_authentication.Values.Length != 1)
        {
            throw new ArgumentException("Basic authentication uses only one value");
        }
        
        if (Context == null)
        {
            throw new ArgumentException("Context expected here");
        }

        // The evaluated text is UTF-8-encoded and then Base64-encoded, so user:pass becomes
        // dXNlcjpwYXNz; characters outside ASCII are kept as their UTF-8 bytes.
        var authString = Context.ExpressionEvaluator.ParseExpression(_authentication.Values[0], false);
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(authString
                                                                                                   ?? throw new Exception("AuthString expected"))));
        httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        
        return Task.FromResult(httpClient);
    }
}
