/*
 * Registers the FQDN licence provider together with an Options instance. When retryCount is given
 * it replaces the default that Options sets; otherwise that default stays.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.FqdnLicenseProviding;

public static class ServiceExtensions
{
    public static IServiceCollection AddFqdnLicenseProvider(this IServiceCollection services, int? retryCount = null)
    {
        var options = new Options();

        if (retryCount.HasValue)
        {
            options.RetryCount = retryCount.Value;
        }

        // The container hands out this exact Options object every time it is asked for one.
        services.AddSingleton(options);

        services.AddSingleton<IFqdnLicenseProvider, FqdnLicenseProvider>();

        return services;
    }
}
