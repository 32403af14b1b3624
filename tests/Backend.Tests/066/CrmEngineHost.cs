using _BRIVOLIA.Extension.Hosting;
using Autofac;
using Backend.Tests.Part030;
using Backend.Tests.Part058;
using ExtensionUtils.Autofac;
using Integration.Crm.Autofac;
using Integration.Crm.Engine;
using QuareZa;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Backend.Tests.Part066;

/// <summary>
/// The host as the programs that load the CRM integration build it (UsePhoneSystemHost registering
/// CrmIntegrationModule and IntegrationCrmEngineModule), with the shared HTTP client factory the
/// engine's HTTP providers take, the helpers of 058 (database, recording links) and the licence
/// service over this system's licence.
/// </summary>
internal static class CrmEngineHost
{
    private static readonly Lazy<IHost> host = new(Build);

    public static IHost Build()
    {
        ExtensionUtilsHost.InstallSampleIni();
        return Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "CrmTests", LogFilename = "CrmTests.log" }, builder =>
            {
                builder.RegisterModule<CrmIntegrationModule>();
                builder.RegisterModule<IntegrationCrmEngineModule>();
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient3CX();
                services.AddDataProtection().SetAdminApplicationName();
                services.AddCrmIntegration();
            })
            .Build();
    }

    public static T Resolve<T>() => host.Value.Services.GetRequiredService<T>();

    /// <summary>A processor for a template and options storage, as the engine's callers get one.</summary>
    public static ICrmProcessor Processor(CrmIntegrationTemplate template, IOptionsStorage options)
        => Resolve<Func<CrmIntegrationTemplate, IOptionsStorage, ICrmProcessor>>()(template, options);
}

/// <summary>Options kept in memory, as a caller of the engine keeps them (014 keeps them as parameters).</summary>
internal sealed class MemoryOptions(string serviceUrl, int maxCompareLength = 9) : IOptionsStorage, IPbxOptions
{
    public Dictionary<string, string> Values { get; } = new() { ["ServiceUrl"] = serviceUrl, ["Password"] = "secret" };
    public int Saves { get; private set; }
    public void SetValue(string name, string value) => Values[name] = value;
    public string GetValue(string name, string defaultValue = null) => Values.TryGetValue(name, out var v) ? v : defaultValue;
    public void Save() => Saves++;
    public IPbxOptions PbxOptions => this;
    public int MaxCompareLength => maxCompareLength;
}
