using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Authorization.Autofac;
using _BRIVOLIA.Authorization.JwtKeyStorage;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Firmwares.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.Reports.Autofac;
using _BRIVOLIA.SBC.Autofac;
using _BRIVOLIA.ServiceManager.Autofac;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using ConfigurationManagementModel;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Crm.Autofac;
using Integration.Crm.Engine;
using Integration.Google.Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetDevPack.Security.Jwt.Core;
using ProductUpdater.Autofac;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;
using System.Security.Claims;
using System.Text.Encodings.Web;
using XAPI;
using XAPI.Autofac;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// The management console's web host (067) as it hosts the administration API, until 067 joins:
/// UsePhoneSystemHost over the run's app data folder with the modules 067 registers for the parts
/// in the build and XAPIModule, MVC with AddXAPI(), the CORS and output-cache policies the
/// controllers name, and a test sign-in. The caller's claims are the ones 067's token carries:
/// its roles (a global admin's token carries GlobalAdmin, which gives the common tenant) as the
/// "X.*" policies and the tenant factory read them. One host a test run; each test works on objects and
/// parameters of its own and removes them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class XapiCollection : ICollectionFixture<XapiCollection.HostLifetime>
{
    public const string Name = "Part062";

    public sealed class HostLifetime : IDisposable
    {
        public void Dispose() => XapiHost.Stop();
    }
}

internal static class XapiHost
{
    public const string Scheme = "Test";

    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        // The OS service manager is the systemctl stand-in, as in 010's tests.
        Part010.Systemctl.FreshState("postgresql", "nginx");
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "XapiTests", LogFilename = "XapiTests.log" }, b =>
            {
                b.RegisterModule<FilesystemModule>();
                b.RegisterModule<SollavexRecordingsModule>();
                b.RegisterModule<XAPIModule>();
                b.RegisterModule<AuditModule>();
                b.RegisterModule<AuditWriterModule>();
                b.RegisterModule<FirmwaresModule>();
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<TemplateModule>();
                b.RegisterModule<ReportsModule>();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<SollavexMailModule>();
                b.RegisterModule<IntegrationGoogleModule>();
                b.RegisterModule<Integration.Google.Workspace.Autofac.GoogleWorkspaceIntegrationModule>();
                b.RegisterModule<ConfigurationModelModule>();
                b.RegisterModule<AuthorizationModule>();
                b.RegisterModule<UserDataModule>();
                b.RegisterModule<SbcModule>();
                b.RegisterModule<ServiceManagerModule>();
                b.RegisterModule<ProductUpdaterModule>();
                b.RegisterModule<CrmIntegrationModule>();
                b.RegisterModule<IntegrationCrmEngineModule>();
                // As 067's ManagementConsoleModule: a recordings reader a request; its recording operations come with 067.
                b.Register(c => c.Resolve<_BRIVOLIA.Recordings.IRecordingsFactory>().CreateRecordings()).As<_BRIVOLIA.Recordings.IRecordings>();
                b.RegisterType<RecordingOperationsPending>().As<XAPI.Services.IRecordingOperationsService>();
            })
            .ConfigureWebHost(web => web
                .UseTestServer()
                .ConfigureServices(services =>
                {
                    services.AddHttpClient();
                    services.AddGoogleAPISupport();
                    services.AddHttpContextAccessor();
                    services.AddMemoryCache();
                    services.AddDbContextPool<JwtSigningKeysContext>((provider, optionsBuilder) => optionsBuilder.UseNpgsql(), poolSize: 1024);
                    services.Configure<JwtOptions>(opt => opt.Jws = NetDevPack.Security.Jwt.Core.Jwa.Algorithm.Create("ES256"));
                    services.AddDataProtection().SetAdminApplicationName();
                    services.AddUserData();
                    services.AddReports();
                    services.AddCors(o => o.AddPolicy("Electron", p => p.AllowAnyHeader().AllowAnyMethod().AllowCredentials().WithOrigins("voipc://electron")));
                    services.AddOutputCache(o =>
                    {
                        o.AddPolicy("Day1", b => b.Expire(TimeSpan.FromDays(1)));
                        o.AddPolicy("FeatureCheck", b => b.Expire(TimeSpan.FromHours(1)));
                    });
                    services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, TestSignIn>(Scheme, null);
                    services.AddAuthorization(o =>
                    {
                        // The "X.*" policies ask for the role the token names; admins pass the user ones too.
                        o.AddPolicy("X.Admin", p => p.RequireRole("system_owners", "system_admins"));
                        o.AddPolicy("X.GlobalAdmin", p => p.RequireRole("system_owners"));
                        o.AddPolicy("X.Reports", p => p.RequireRole("system_owners", "system_admins"));
                        foreach (var name in new[] { "Users", "MyUser", "MyGroup", "Directory", "Parameters", "Updates", "AuditLog" })
                            o.AddPolicy(name, p => p.RequireAuthenticatedUser());
                        foreach (var name in new[] { "CustomPromptsRead", "BackupAndRestore", "InboundRulesReport", "XRecordings", "SingleCompany" })
                            o.AddPolicy(name, p => p.RequireRole("system_owners", "system_admins"));
                        // Licence-gated roles never come with the test sign-in.
                        foreach (var name in new[] { "Paid", "Enterprise", "X.AdminLicense", "X.GroupOwnerLicense" })
                            o.AddPolicy(name, p => p.RequireClaim("licence"));
                    });
                    services.AddControllers().AddApplicationPart(typeof(SystemStatusController).Assembly).AddXAPI();
                })
                .Configure(app =>
                {
                    app.UseRouting();
                    app.UseCors();
                    app.UseOutputCache();
                    app.UseAuthentication();
                    app.UseAuthorization();
                    app.UseEndpoints(e => e.MapControllers());
                }))
            .Build();
        TestEnvironment.ResetQuartzLogging();
        built.Start();
        // An installed phone system knows its version...
        var ps = built.Services.GetRequiredService<IPhoneSystem>();
        if (ps.GetParameterValue("VERSION") == null) ps.SetParameter("VERSION", "20.0.4.100");
        // ... and its extension number length.
        if (ps.GetParameterValue("ENL") == null) ps.SetParameter("ENL", "3");
        // ... and the address its web server is reached at (the tokens it issues name it).
        if (ps.GetParameterValue("WEB_ROOT_EXT_SEC") == null) ps.SetParameter("WEB_ROOT_EXT_SEC", "https://127.0.0.1:5001");
        // The system owner's own extension, which a global admin's requests are made as.
        if (ps.GetDNByNumber("000") == null) ps.GetTenant().CreateExtension("000").Save();
        TestEnvironment.ResetQuartzLogging();
        return built;
    });

    public static IServiceProvider Services => host.Value.Services;

    public static IPhoneSystem Ps => Services.GetRequiredService<IPhoneSystem>();

    public static void Stop()
    {
        if (!host.IsValueCreated) return;
        host.Value.StopAsync().GetAwaiter().GetResult();
        host.Value.Dispose();
    }

    /// <summary>A client signed in as <paramref name="user"/> with <paramref name="role"/>.</summary>
    public static HttpClient Client(string user = "000", string role = "system_owners,GlobalAdmin")
    {
        var client = host.Value.GetTestClient();
        client.DefaultRequestHeaders.Add("X-Test-User", user);
        client.DefaultRequestHeaders.Add("X-Test-Role", role);
        return client;
    }

    /// <summary>Signs the request in with the name and role its test headers give; no headers, no sign-in.</summary>
    sealed class TestSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.TryGetValue("X-Test-User", out var user))
                return Task.FromResult(AuthenticateResult.NoResult());
            var claims = new List<Claim> { new(ClaimTypes.Name, user.ToString()) };
            claims.AddRange(Request.Headers["X-Test-Role"].ToString().Split(',').Select(role => new Claim(ClaimTypes.Role, role)));
            var identity = new ClaimsIdentity(claims, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }
}
