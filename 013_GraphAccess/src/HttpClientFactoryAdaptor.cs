/*
 * Lets the sign-in library take its HTTP clients from the application's HTTP client factory.
 */
using Microsoft.Identity.Client;

namespace Graph.Access;

public class HttpClientFactoryAdaptor(IHttpClientFactory httpClientFactory) : IMsalHttpClientFactory
{
    public HttpClient GetHttpClient() => httpClientFactory.CreateClient();
}
