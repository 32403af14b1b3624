/*
 * Registers the port checker as transient, so every resolution gets a new instance with its own
 * logger.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.PortFreeChecking;

public static class ServiceExtensions
{
    public static IServiceCollection AddPortFreeChecker(this IServiceCollection services)
    {
        services.AddTransient<IPortFreeChecker, PortFreeChecker>();
        return services;
    }
}
