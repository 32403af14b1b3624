/*
 * Common start of the back-end programs: reads the phone system's connection settings
 * (ApplicationConfiguration.FromPhoneSystem with the program's name), makes Autofac the
 * container with the configuration, the phone system connection (IPhoneSystem) and the
 * PostgreSQL data source registered before the program's own registrations, sends the log to
 * the program's log file and runs the program as the named service where the OS has one.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ExtensionUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Extension.Hosting;

public static class HostBuilderExtensions
{
    public static IHostBuilder UsePhoneSystemHost(this IHostBuilder hostBuilder, HostingOptions options, Action<ContainerBuilder> configureContainer = null)
    {
        var configuration = ApplicationConfiguration.FromPhoneSystem(Assembly.GetEntryAssembly()?.GetName().Name ?? options.WindowsServiceName);
        var logFile = Path.Combine(configuration.LogFolder, options.LogFilename ?? "PhoneSystemHost.log");

        if (OperatingSystem.IsWindows())
            hostBuilder.UseWindowsService(o => o.ServiceName = options.WindowsServiceName);
        else if (OperatingSystem.IsLinux())
            hostBuilder.UseSystemd();

        return hostBuilder
            .ConfigureLogging(logging => logging.AddProvider(new SimpleLoggerNetLoggerProvider(logFile, false)))
            .UseServiceProviderFactory(new AutofacServiceProviderFactory(builder =>
            {
                builder.RegisterInstance(configuration);
                builder.AddPhoneSystem();
                builder.RegisterNpgsqlDataSource();
                configureContainer?.Invoke(builder);
            }));
    }
}
