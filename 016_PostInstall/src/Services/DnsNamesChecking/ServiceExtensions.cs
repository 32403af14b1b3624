/*
 * Registers the DNS checker as a single shared instance and returns the same collection, so calls
 * can be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.DnsNamesChecking;

public static class ServiceExtensions
{
    public static IServiceCollection AddDnsNamesChecker(this IServiceCollection services)
    {
        services.AddSingleton<IDnsNamesChecker, DnsNamesChecker>();
        return services;
    }
}
