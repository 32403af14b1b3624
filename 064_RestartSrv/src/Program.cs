/*
 * Restarts the services named in the arguments through a service manager resolved from an Autofac
 * container, returning 0 on success, 1 when a service did not restart or after printing any exception.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RestartSrv;

// The miniature console application responsible for service restart

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var services = new ServiceCollection();

            services.AddLogging(logging => logging.AddConsole());

            var builder = new ContainerBuilder();
            // Copies the logging registrations into Autofac; this must happen before Build.
            builder.Populate(services);
            builder.RegisterModule<_BRIVOLIA.ServiceManager.Autofac.ServiceManagerModule>();

            using var container = builder.Build();
            
            var serviceManager = container.Resolve<_BRIVOLIA.ServiceManager.IServiceManager>();
            // Set before Restart so its progress messages reach the console.
            serviceManager.SetLogger(x => Console.WriteLine(x));
            if (!serviceManager.Restart(args))
                return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return 1;
        }

        return 0;
    }
}
