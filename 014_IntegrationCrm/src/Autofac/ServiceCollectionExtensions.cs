/*
 * Adds the CRM integration's hosted work to a program's services: the call processing service
 * (live caller lookup and journaling of external calls, behind the licence check), and the HTTP
 * client factory the engine's scenario, basic and no-sign-in clients are made by. The host that
 * calls it (025) also registers the licence service and the database helpers the service takes;
 * programs that only use the CRM processors (046) register the modules alone.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Integration.Crm.Autofac;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCrmIntegration(this IServiceCollection services)
    {
        services.AddHttpClient();
        return services.AddHostedService(sp => sp.GetRequiredService<CallProcessingService>());
    }
}
