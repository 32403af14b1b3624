/*
 * Registers PushTransport as the single shared IPushTransport, so every consumer in the container
 * gets one instance.
 */
using Autofac;

namespace _BRIVOLIA.Push.Autofac
{
    public class PushModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<PushTransport>().As<IPushTransport>().SingleInstance();
        }
    }
}
