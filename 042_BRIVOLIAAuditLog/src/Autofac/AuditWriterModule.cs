/*
 * Registers one audit writer instance that the host runs as a background service and callers use
 * to record entries.
 */
using Autofac;
using Microsoft.Extensions.Hosting;

namespace _BRIVOLIA.AuditLog.Autofac
{
    public class AuditWriterModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<AuditLog>().As<IHostedService>().As<IAuditLog>().SingleInstance();
        }
    }
}
