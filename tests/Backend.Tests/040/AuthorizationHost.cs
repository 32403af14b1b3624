using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Authorization.Autofac;
using _BRIVOLIA.Authorization.JwtKeyStorage;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.SBC.Autofac;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using Backend.Tests.Part030;
using ConfigurationManagementModel;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetDevPack.Security.Jwt.Core;
using Npgsql;
using QuareZa;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;
using Xunit;

namespace Backend.Tests.Part040;

/// <summary>
/// The management console's host as its program (067) builds it for the authorization jobs:
/// UsePhoneSystemHost over the run's app data folder (sample ini: local PostgreSQL, configuration
/// stand-in) with the modules and services its start-up registers for them (audit, ExtensionUtils,
/// configuration model, templates, mail, sign-in, SBC, user data, AuthorizationModule; memory
/// cache, the pooled signing-keys context, ES256 keys, data protection, the refresh-token
/// context). The licence is the system's (none is stored, so nothing is licensed). One host a
/// test run; each test works on extensions and parameters of its own and removes them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AuthorizationCollection : ICollectionFixture<AuthorizationCollection.HostLifetime>
{
    public const string Name = "Part040";

    public sealed class HostLifetime : IDisposable
    {
        public void Dispose() => AuthorizationHost.Stop();
    }
}

internal static class AuthorizationHost
{
    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "AuthorizationTests", LogFilename = "AuthorizationTests.log" }, b =>
            {
                b.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
                b.RegisterModule<FilesystemModule>();
                b.RegisterModule<SollavexRecordingsModule>();
                b.RegisterModule<AuditModule>();
                b.RegisterModule<AuditWriterModule>();
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<TemplateModule>();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<SollavexMailModule>();
                b.RegisterModule<IntegrationGoogleModule>();
                b.RegisterModule<ConfigurationModelModule>();
                b.RegisterModule<AuthorizationModule>();
                b.RegisterModule<UserDataModule>();
                b.RegisterModule<SbcModule>();
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient();
                services.AddGoogleAPISupport();
                services.AddDbContextPool<JwtSigningKeysContext>((provider, optionsBuilder) => optionsBuilder.UseNpgsql(), poolSize: 1024);
                services.Configure<JwtOptions>(opt => opt.Jws = NetDevPack.Security.Jwt.Core.Jwa.Algorithm.Create("ES256"));
                services.AddMemoryCache();
                services.AddUserData();
                services.AddDataProtection().SetAdminApplicationName();
            })
            .Build();
        built.Start();
        return built;
    });

    public static IServiceProvider Services => host.Value.Services;

    /// <summary>Stops the host's background services (audit writer, hotel group sync) once this part's tests are done.</summary>
    public static void Stop()
    {
        if (!host.IsValueCreated) return;
        host.Value.StopAsync().GetAwaiter().GetResult();
        host.Value.Dispose();
    }

    public static IPhoneSystem Ps => Services.GetRequiredService<IPhoneSystem>();

    public static NpgsqlDataSource Db => Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>A request as the web program hands it to the services: its own scope, the caller's address and agent.</summary>
    public static HttpContext Request(IServiceScope scope, string ip = "127.0.0.1")
    {
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Connection.RemoteIpAddress = System.Net.IPAddress.Parse(ip);
        context.Request.Headers.UserAgent = "AuthorizationTests";
        return context;
    }
}
