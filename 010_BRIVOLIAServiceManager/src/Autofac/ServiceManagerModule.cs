/*
 * Registers one IServiceManager and one IServiceWatcher singleton for the current operating
 * system. On a platform that is neither Linux nor Windows nothing is registered, so resolving
 * either interface fails.
 */
using Autofac;
using System.Runtime.InteropServices;

namespace _BRIVOLIA.ServiceManager.Autofac;

public class ServiceManagerModule : Module
{
    protected override void Load( ContainerBuilder builder )
    {
        base.Load( builder );

        if ( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) )
        {
            // Only the Linux manager is also registered AsSelf, so it alone can be resolved by its
            // concrete type.
            builder.RegisterType<LinuxServiceManager>()
                   .As<IServiceManager>()
                   .AsSelf()
                   .SingleInstance();
            builder.RegisterType<LinuxServiceWatcher>()
                   .As<IServiceWatcher>()
                   .SingleInstance();
        }
        else if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            builder.RegisterType<WindowsServiceManager>()
                   .As<IServiceManager>()
                   .SingleInstance();
            builder.RegisterType<WindowsServiceWatcher>()
                   .As<IServiceWatcher>()
                   .SingleInstance();
        }
    }
}
