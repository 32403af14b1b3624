/*
 * Adapts the named clients of the .NET handler factory to the Google API client factory, picking a
 * decompressing or non-decompressing handler from each request's options.
 */
using Google.Apis.Http;
using System.Net.Http;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;

namespace Integration.Google.Autofac;

class GoogleHttpClientFactory : IHttpClientFactory
{
    private readonly HttpClientFromMessageHandlerFactory googleMessageHandlerFactory;

    public GoogleHttpClientFactory( IHttpMessageHandlerFactory httpMessageHandlerFactory )
    {
        // The two names must match the clients registered in AddGoogleAPISupport; the final false
        // reports that the handler does not follow redirects, which matches AllowAutoRedirect =
        // false there.
        googleMessageHandlerFactory = new HttpClientFromMessageHandlerFactory( options =>
                new HttpClientFromMessageHandlerFactory.ConfiguredHttpMessageHandler(
                    httpMessageHandlerFactory.CreateHandler(
                        options.MayPerformDecompression
                        ? "allowsDecompression"
                        : "disallowsDecompression"
                    ),
                    options.MayPerformDecompression,
                    false 
                ) );
    }

    public ConfigurableHttpClient CreateHttpClient( CreateHttpClientArgs args )
    {
        ConfigurableHttpClient result = googleMessageHandlerFactory.CreateHttpClient( args );

        // Prefer HTTP/2; the default version policy still lets a request fall back to a lower
        // version.
        result.DefaultRequestVersion = System.Net.HttpVersion.Version20;

        return result;
    }
}
