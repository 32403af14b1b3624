/*
 * Registers the settings provider as a single shared instance; it holds no data, because every
 * Load call reads the ini file again.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.ConfigurationServerSettings;

public static class ServiceExtensions
{
    public static IServiceCollection AddConfigurationServerSettingsProvider(this IServiceCollection services)
    {
        services.AddSingleton<IConfigurationServerSettingsProvider, ConfigurationServerSettingsProvider>();
        return services;
    }
}
