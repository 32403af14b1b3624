/*
 * Registers RecordingsFactory in Autofac as one shared instance under every interface it
 * implements.
 */
using Autofac;

namespace _BRIVOLIA.Recordings.Autofac;

public class SollavexRecordingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<RecordingsFactory>().AsImplementedInterfaces().SingleInstance();
    }
}
