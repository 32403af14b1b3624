/*
 * Registers the password generation service as a singleton, so one stateless instance is shared.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.PasswordGeneration;

public static class ServiceExtensions
{
    public static IServiceCollection AddPasswordGenerationService(this IServiceCollection services)
    {
        services.AddSingleton<IPasswordGenerationService, PasswordGenerationService>();
        return services;
    }
}
