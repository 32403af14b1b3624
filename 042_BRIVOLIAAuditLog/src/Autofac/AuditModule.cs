/*
 * Registers the audit log query service with Autofac as one shared instance behind its interface.
 */
using Autofac;
using _BRIVOLIA.AuditLog;

namespace _BRIVOLIA.AuditLog.Autofac
{
    public class AuditModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<AuditLogService>().As<IAuditLogService>().SingleInstance();
        }
    }
}
