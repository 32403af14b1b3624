/*
 * Registers the cloud-suite access services: the configuration repository, the access token
 * manager, the Graph client factory and a Graph client for the configured tenant. They are
 * single instances, because the repository follows the configuration's notifications and the
 * token manager keeps the tokens.
 */
using Autofac;
using Graph.Access.Configuration;
using Microsoft.Graph;

namespace Graph.Access;

public class GraphAccessModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<Microsoft365ConfigurationRepository>().As<IMicrosoft365ConfigurationRepository>().SingleInstance();
        builder.RegisterType<Microsoft365AccessTokenManager>().As<IMicrosoft365AccessTokenManager>().SingleInstance();
        builder.RegisterType<GraphServiceClientFactory>().As<IGraphServiceClientFactory>().SingleInstance();
        builder.Register(c => c.Resolve<IGraphServiceClientFactory>().CreateClient()).As<GraphServiceClient>().SingleInstance();
    }
}
