/*
 * Registers the credentials manager and the configuration repository as single instances, so every
 * consumer shares one credential store and one configuration state.
 */
using Autofac;

namespace Integration.Google.Autofac;

public class IntegrationGoogleModule : Module
{
    protected override void Load( ContainerBuilder builder )
    {
        base.Load( builder );

        builder.RegisterType< GoogleCredentialsManager >()
               .As< IGoogleCredentialsManager >()
               .SingleInstance();

        builder.RegisterType< Configuration.GoogleConfigurationRepository >()
               .As< IGoogleConfigurationRepository >()
               .SingleInstance();
    }
}
