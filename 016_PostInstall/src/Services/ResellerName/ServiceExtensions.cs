/*
 * Registers the reseller name provider as a singleton, along with an Options instance whose retry
 * count and timeout keep their defaults unless arguments are given.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace PostInstall.Services.ResellerName;

public static class ServiceExtensions
{
    public static IServiceCollection AddResellerNameProvider(
        this IServiceCollection services,
        int? retryCount = null,
        TimeSpan? retryTimeout = null)
    {
        var options = new Options();

        if (retryCount != null)
        {
            options.RetryCount = (int)retryCount;
        }

        if (retryTimeout != null)
        {
            options.RetryTimeout = (TimeSpan)retryTimeout;
        }

        services.AddSingleton(options);
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));
        // When first requested, the provider resolves IHttpClientFactory, IOptions<Options> and a
        // logger.
        services.AddSingleton<IResellerNameProvider, ResellerNameProvider>();
        return services;
    }
}
