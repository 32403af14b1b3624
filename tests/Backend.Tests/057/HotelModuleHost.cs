/*
 * Builds a fresh generic host for the hotel module tests. The sample ini is copied into place
 * first. The phone-system host then gets its Autofac modules, and the service collection gets the
 * memory cache, MessageHandler as a hosted service and the user-data services. Unlike
 * ExtensionUtilsHost's shared container, every Build call returns a new host, which the caller
 * disposes.
 */
using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using Backend.Tests.Part058;
using ExtensionUtils.Autofac;
using Graph.Access;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration.Templates.Autofac;
using syleZa;

namespace Backend.Tests.Part057;

/// <summary>
/// The host as the hotel module's Main builds it (UsePhoneSystemHost with its modules, AddMemoryCache,
/// MessageHandler and AddUserData), over this test run's app data folder laid out from the sample ini.
/// </summary>
internal static class HotelModuleHost
{
    /// <summary>
    /// Path the hosted logger writes to, under Instance1/Data/Logs; the file name matches the
    /// LogFilename passed to UsePhoneSystemHost below.
    /// </summary>
    public static string LogFile => Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Logs", "BRIVOLIAHotelModule.log");

    public static IHost Build()
    {
        // The copy runs before the builder so the ini is in place when the host is built.
        ExtensionUtilsHost.InstallSampleIni();
        return Host
            .CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "BRIVOLIAHotelModule01", LogFilename = "BRIVOLIAHotelModule.log" }, b =>
            {
                b
                    .RegisterModule<AuditWriterModule>()
                    .RegisterModule<ExtensionUtilsModule>()
                    .RegisterModule<GraphAccessModule>()
                    .RegisterModule<FilesystemModule>()
                    .RegisterModule<UserDataModule>()
                    .RegisterModule<SollavexRecordingsModule>()
                    .RegisterModule<TemplateModule>();
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.AddMemoryCache();
                services.AddHostedService<MessageHandler>();
                services.AddUserData();
            })
            .Build();
    }
}
