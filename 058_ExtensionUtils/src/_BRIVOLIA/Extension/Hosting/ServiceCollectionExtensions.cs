/*
 * The HTTP client factory the programs share: pooled connections renewed every
 * HttpUtils.PooledConnectionLifetime, requests logged by HttpLogger.
 */
using _BRIVOLIA.ExtensionUtils.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace _BRIVOLIA.Extension.Hosting;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddHttpClient3CX(this IServiceCollection services)
    {
        services.AddSingleton<HttpLogger>();
        services.AddHttpClient(Options.DefaultName)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { PooledConnectionLifetime = HttpUtils.PooledConnectionLifetime })
            .SetMinimalLogger();
        return services;
    }
}
