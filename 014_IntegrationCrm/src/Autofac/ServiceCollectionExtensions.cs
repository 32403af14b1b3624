/*
 * The service-collection side of the CRM integration, for the program that hosts it (025): the HTTP
 * client factory the engine's scenario, basic and no-sign-in clients are made by.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Integration.Crm.Autofac;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCrmIntegration(this IServiceCollection services)
    {
        services.AddHttpClient();
        return services;
    }
}
