using _BRIVOLIA.Extension.Hosting;
using _torreLin;
using Autofac;
using ExtensionUtils.Autofac;
using Integration.Exchange;
using Integration.Exchange.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuareZa;
using Quartz;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part037;

/// <summary>
/// The shortest start of the mail-server connector as the hosting program (025) builds it:
/// UsePhoneSystemHost with the ExtensionUtils and Exchange modules and 025's licence service, Quartz
/// with its hosted service and the IScheduler singleton, then ExchangeConnectorService.
/// </summary>
internal static class ExchangeHost
{
    // One host for the test run, as a program has one: Quartz keeps the first host's logger factory
    // process-wide.
    private static readonly Lazy<Task<IHost>> Shared = new(StartAsync);

    public static Task<IHost> Instance => Shared.Value;

    public static T Resolve<T>() => Instance.Result.Services.GetRequiredService<T>();

    private static async Task<IHost> StartAsync()
    {
        Part058.ExtensionUtilsHost.InstallSampleIni();
        TestEnvironment.ResetQuartzLogging();
        var host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "torreLin01", LogFilename = "ExchangeTests.log" }, builder =>
            {
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterType<LicenseService>().AsSelf().As<ILicenseService>().SingleInstance();
                builder.RegisterModule<ExchangeIntegrationModule>();
            })
            .ConfigureServices(services =>
            {
                services.AddQuartz(q => q.SchedulerName = "ExchangeTests" + Guid.NewGuid().ToString("N"));
                services.AddQuartzHostedService();
                services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                services.AddHostedService<ExchangeConnectorService>();
            })
            .Build();
        await host.StartAsync();
        TestEnvironment.ResetQuartzLogging();
        return host;
    }

    public static IPhoneSystem Ps => PhoneSystem.Root;

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met");
            await Task.Delay(100);
        }
    }

    public static Extension NewExtension(string email)
    {
        using var tenant = Ps.GetTenant();
        var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("37"));
        ext.EmailAddress = email;
        ext.Save();
        return ext;
    }
}
