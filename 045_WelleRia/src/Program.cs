/*
 * Builds a host that runs as a Windows service with its own log file. It registers the call-queue
 * components in Autofac and adds VCEHostPlugIn as the hosted service.
 */
using Autofac;
using System.Threading.Tasks;
using _BRIVOLIA.QueueManager;
using Microsoft.Extensions.Hosting;
using _BRIVOLIA.Extension.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace WelleRia
{
    internal static class Program
    {
        static async Task Main(string[] args) =>
            await Host.CreateDefaultBuilder(args)
            .UsePhoneSystemHost(new HostingOptions
            {
                WindowsServiceName = "BRIVOLIAQueueManager01",
                LogFilename = "BRIVOLIAQueueManager.log"
            }, (builder) =>
            {
                // SingleInstance gives one shared instance per container, so all consumers see the
                // same state. The first two are resolvable only by their own class; the rest only
                // through their implemented interfaces.
                builder.RegisterType<AllQueueCalls>().AsSelf().SingleInstance();
                builder.RegisterType<PollingCallList>().AsSelf().SingleInstance();
                builder.RegisterType<OmCallsManager>().AsImplementedInterfaces().SingleInstance();
                builder.RegisterType<Globals>().AsImplementedInterfaces().SingleInstance();
                builder.RegisterType<PollProcessor>().AsImplementedInterfaces().SingleInstance();
                builder.RegisterType<DbWriter>().AsImplementedInterfaces().SingleInstance();
                builder.RegisterType<QCfgMgr>().AsImplementedInterfaces().SingleInstance();
                builder.RegisterType<Scheduler>().AsImplementedInterfaces().SingleInstance();
            })
            .ConfigureServices(services =>
            {
                // Registered through Microsoft dependency injection, not the Autofac callback; the
                // host starts it when RunAsync begins and stops it on shutdown.
                services.AddHostedService<VCEHostPlugIn>();
            })
            .Build()
            .RunAsync();
    }
}
