/*
 * Autofac module that registers the scheduled sync job so that each lifetime scope resolves one
 * shared instance.
 */
using Autofac;

namespace Integration.Exchange.Autofac
{
    public class ExchangeIntegrationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<SchedulerJob>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
