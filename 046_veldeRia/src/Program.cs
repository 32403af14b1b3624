/*
 * Builds a generic host set up for the phone system, registers integration modules in its Autofac
 * container, adds a memory cache and the call-flow hosted service, then runs until shutdown.
 */
using _veldeRia;
using _BRIVOLIA.Extension.Hosting;
using Autofac;
using CallFlow.CFD;
using Graph.Access;
using Integration.Crm.Autofac;
using Integration.Crm.Engine;
using Integration.Google.Autofac;
using _BRIVOLIA.Mail.Autofac;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace _veldeRia;

static class Program
{
    static async Task Main(string[] args)
    {
        var hostBuilder = Host.CreateDefaultBuilder(args)
            .UsePhoneSystemHost(new HostingOptions()
            {
                WindowsServiceName = "veldeRia01",
                LogFilename = "veldeRia.log"
            }, builder =>
            {
                // Each module adds its own registrations to the Autofac container builder passed
                // to this callback.
                builder.RegisterModule<CfdAutofacModule>();
                builder.RegisterModule<CrmIntegrationModule>();
                builder.RegisterModule<IntegrationCrmEngineModule>();
                builder.RegisterModule<GraphAccessModule>();
                builder.RegisterModule<SollavexMailModule>();
                builder.RegisterModule<IntegrationGoogleModule>();
            });

        // RunAsync starts the hosted services, which calls CallFlowService.StartAsync, and
        // completes only after the host stops and has called StopAsync.
        await hostBuilder.ConfigureServices(services =>
        {
            services.AddMemoryCache();
            // the HTTP client factory the call-flow module (web steps) and the CRM engine take, and
            // the Google HTTP clients of the mail module's Google Workspace sender
            services.AddHttpClient3CX();
            services.AddGoogleAPISupport();
            services.AddHostedService<CallFlowService>();
        })
        .Build()
        .RunAsync();
    }
}
