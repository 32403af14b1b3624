/*
 * Fetches a reseller's name with an HTTP GET and reads the Name field from the JSON reply.
 * Transport errors, timeouts and non-success statuses other than 404 become GetResellerException.
 * The outer catch counts these and, when retry is set, repeats the request after RetryTimeout. A
 * 404 ends the call at once with null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PostInstall.Services.ResellerName;

internal sealed class ResellerNameProvider : IResellerNameProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<Options> _options;
    private readonly ILogger<ResellerNameProvider> _logger;

    public ResellerNameProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<Options> options,
        ILogger<ResellerNameProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    private Uri ResellerInfoUri => _options.Value.ResellerInfoUri;
    private int RetryCount => _options.Value.RetryCount;
    private TimeSpan RetryTimeout => _options.Value.RetryTimeout;

    public async Task<string?> GetResellerName(int resellerId, bool retry)
    {
        // The ID is formatted with the invariant culture, so the query holds plain digits, for
        // example resellerId=42.
        var uri = new UriBuilder(ResellerInfoUri)
        {
            Query = $"resellerId={resellerId.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
        }.Uri;
        var tryNumber = 0;
        string? strResponse = null;
        // strResponse becomes non-null only after a successful read, so the loop ends through a
        // result, a return or a rethrow.
        while (null == strResponse)
        {
            try
            {
                try
                {
                    using (var httpClient = _httpClientFactory.CreateClient())
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.Accept.Add(new("application/json"));

                        using (var response = await httpClient.SendAsync(request))
                        {
                            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                return null;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                // This exception is thrown inside the outer try, so a non-success
                                // status is retried the same way as a network failure.
                                throw new GetResellerException($"Can not find reseller using ID {resellerId}. Service return status code {response.StatusCode}");
                            }

                            strResponse = await response.Content.ReadAsStringAsync();
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    _logger.LogInformation(ex, "Receiving reseller name: exception");
                    throw new GetResellerException(ex.Message, ex);
                }
                catch (TaskCanceledException ex)
                {
                    _logger.LogInformation(ex, "Receiving reseller name: exception");
                    throw new GetResellerException(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Receiving reseller name: exception");
                tryNumber++;
                _logger.LogInformation("Retry count {Count} / {Total}", tryNumber, RetryCount);
                // With RetryCount 5, failures 1 to 5 are each followed by a wait and a new
                // attempt, and the sixth failure is rethrown, so up to six requests go out. With
                // retry false, the first failure is rethrown.
                if (!retry || tryNumber > RetryCount)
                {
                    throw;
                }

                // Retry
                await Task.Delay(RetryTimeout);
            }
        }

        try
        {
            // Parse errors are not retried. A reply without Name yields null, the same result as a
            // 404.
            var responseDetails = JObject.Parse(strResponse);
            var resellerName = responseDetails["Name"]?.Value<string>();
            return resellerName;
        }
        catch (JsonReaderException ex)
        {
            _logger.LogInformation(ex, "Receiving reseller name: exception");
            throw new GetResellerException(ex.Message, ex);
        }
    }
}
