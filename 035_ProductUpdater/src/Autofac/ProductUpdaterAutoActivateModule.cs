/*
 * Registers ServiceStartupAction as a single-instance IHostedService, so the generic host starts
 * it with the application and one instance lasts for the container's lifetime.
 */
using Autofac;
using ProductUpdater.Services;

namespace ProductUpdater.Autofac;

public class ProductUpdaterAutoActivateModule: Module
{
    protected override void Load(ContainerBuilder builder)
    {
     base.Load(builder);
        builder
            .RegisterType<ServiceStartupAction>()
            .As<Microsoft.Extensions.Hosting.IHostedService>()
            .SingleInstance();
    }
}
