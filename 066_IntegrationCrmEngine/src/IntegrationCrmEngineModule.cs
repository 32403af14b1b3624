/*
 * Registers the integration's services with Autofac; only the SQL client factory is one shared
 * instance, and every other type is built anew on each resolve.
 */
using Autofac;

namespace Integration.Crm.Engine;

public class IntegrationCrmEngineModule : Autofac.Module {
    protected override void Load (ContainerBuilder builder) {
        base.Load(builder);

        // Concrete registrations let Autofac supply the Func delegates that
        // HttpClientProviderFactory uses to build providers.
        builder.RegisterType<BasicAuthHttpClientProvider>();
        builder.RegisterType<NoAuthHttpClientProvider>();
        builder.RegisterType<ScenarioAuthHttpClientProvider>();
        builder.RegisterType<HttpClientProviderFactory>();

        builder.RegisterType<CrmProcessor>().As<ICrmProcessor>();
        
        // Register SQL client factory as singleton
        builder.RegisterType<SqlClientFactory>()
               .As<ISQLClientFactory>()
               .SingleInstance();
        
        builder.RegisterType<NoSqlClientFactory>().As<INoSQLClientFactory>();
    }
}
