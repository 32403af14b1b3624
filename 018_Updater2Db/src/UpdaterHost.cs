/*
 * Builds the Autofac container for an updater run, with configuration read from the phone system,
 * logging, a PostgreSQL data source and operations, the service manager module, DbUpdate, and the
 * caller's type T.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ExtensionUtils;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.ServiceManager.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Updater2Db;

public static class UpdaterHost
{
    public static IContainer BuildContainer<T>(string filename = null) where T : class
    {
        // The configuration is loaded once and registered as an instance, so every component
        // shares it.
        var appConfig = ApplicationConfiguration.FromPhoneSystem("Updater");

        var services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            builder.AddConsole();
            // Without a file name, logs go only to the console.
            if (!String.IsNullOrEmpty(filename))
            {
                builder.AddProvider(new SimpleLoggerNetLoggerProvider(filename, false));
            }
        });

        var containerBuilder = new ContainerBuilder();
      
        containerBuilder.Populate(services);
        containerBuilder.RegisterInstance(appConfig);
        containerBuilder.RegisterNpgsqlDataSource();
        containerBuilder.RegisterType<NpgsqlDbOperation>()
            .As<IDbOperationAsync>()
            .SingleInstance();
        
        containerBuilder.RegisterModule<ServiceManagerModule>();
        // AsImplementedInterfaces exposes the single DbUpdate as both IDbUpdate and IDisposable,
        // so disposing the container also runs its Rollback.
        containerBuilder.RegisterType<DbUpdate>()
            .AsImplementedInterfaces()
            .SingleInstance();
        containerBuilder.RegisterType<T>().AsSelf().SingleInstance();

        return containerBuilder.Build();
    }
}
