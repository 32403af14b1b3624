/*
 * Registers the firmware cleanup, phone configuration and repository services as singletons with
 * Autofac.
 */
using Autofac;

namespace _BRIVOLIA.Firmwares.Autofac;

public class FirmwaresModule : global::Autofac.Module
{
    protected override void Load(global::Autofac.ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<FirmwareCleanupService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<PhoneConfiguration>().As<IPhoneConfiguration>().SingleInstance();
        // LoadVersions runs once, before the single shared instance is first handed out.
        builder.RegisterType<FirmwareRepository>().AsImplementedInterfaces().OnActivating(x => x.Instance.LoadVersions()).SingleInstance();
    }
}
