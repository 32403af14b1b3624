/*
 * The service manager of this operating system, for callers that do not use the Autofac module.
 */
using System.Runtime.InteropServices;

namespace _BRIVOLIA.ServiceManager;

public static class ServiceManagerFactory
{
    public static IServiceManager CreateServiceManager()
    {
        if ( RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) )
            return new LinuxServiceManager();
        if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            return new WindowsServiceManager();
        throw new PlatformNotSupportedException( "No service manager for this operating system" );
    }
}
