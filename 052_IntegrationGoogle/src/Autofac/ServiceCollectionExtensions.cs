/*
 * Registers the logger, the Google client factory and two named socket-based clients that differ
 * only in automatic gzip and deflate decompression.
 */
using _BRIVOLIA.ExtensionUtils.Http;
using Google.Apis.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Http;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;

namespace Integration.Google.Autofac;
public static class ServiceCollectionExtensions
{
    public static void AddGoogleAPISupport( this IServiceCollection services )
    {
        services.AddSingleton< HttpLogger >();

        services.AddSingleton<IHttpClientFactory, GoogleHttpClientFactory>();

        // GoogleHttpClientFactory chooses between these two names according to the decompression
        // option.
        var builder = services.AddHttpClient( "allowsDecompression" );
        HttpUtils.SetMinimalLogger( builder );
        // Redirects are left to the Google library; because the handler lifetime is infinite, only
        // PooledConnectionLifetime recycles connections, which lets DNS changes take effect.
        builder.UseSocketsHttpHandler( ( handler, _ ) =>
                              {
                                  handler.PooledConnectionLifetime = HttpUtils.PooledConnectionLifetime;
                                  handler.AllowAutoRedirect = false;
                                  handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                              } )
                              .SetHandlerLifetime( Timeout.InfiniteTimeSpan );

        var noDecompressionBuilder = services.AddHttpClient( "disallowsDecompression" );
        HttpUtils.SetMinimalLogger( noDecompressionBuilder );
        _ = noDecompressionBuilder
                    .UseSocketsHttpHandler( ( handler, _ ) =>
                    {
                        handler.PooledConnectionLifetime = HttpUtils.PooledConnectionLifetime;
                        handler.AllowAutoRedirect = false;
                        // None, so that compressed bodies reach the Google library unchanged
                        // whenever the handler must not decompress them.
                        handler.AutomaticDecompression = DecompressionMethods.None;
                    } )
                    .SetHandlerLifetime( Timeout.InfiniteTimeSpan );
    }
}
