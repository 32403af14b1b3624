/*
 * Starts the module as a hosted service. The host builder is given a Windows service name and a
 * log file, and a set of Autofac modules is registered for the phone system's services. The memory
 * cache, user data and MessageHandler are then added to the service collection. RunAsync keeps the
 * process running until the host is told to stop.
 */
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ExtensionUtils.Autofac;
using Graph.Access;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.Filesystem.Autofac;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace syleZa
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = Host
                .CreateDefaultBuilder(args)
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
                });
            await builder
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddMemoryCache();
                    services.AddHostedService<MessageHandler>();
                    services.AddUserData();
                })
                .Build()
                .RunAsync();
        }
    }
}
