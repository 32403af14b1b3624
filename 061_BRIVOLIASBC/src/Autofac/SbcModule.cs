/*
 * Registers the entries store, state notifier, tracker, items manager and service as single
 * instances, so they all share one table of entries. Resolving the service also starts tracking.
 */
using Autofac;

namespace _BRIVOLIA.SBC.Autofac
{
    public class SbcModule : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<SbcStateNotification>().As<ISbcStateNotification>().SingleInstance();
            builder.RegisterType<SbcEntriesCollection>().As<ISbcEntries>().SingleInstance();
            builder.RegisterType<SbcFullTrakerService>().As<ISbcTraker>().SingleInstance();
            builder.RegisterType<SbcEntriesManager>().As<ISbcItemsManager>().SingleInstance();
            builder.RegisterType<SbcService>().As<ISbcService>().SingleInstance();
        }
    }
}
