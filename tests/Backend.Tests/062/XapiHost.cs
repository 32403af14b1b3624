using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Autofac;
using _BRIVOLIA.Authorization.Extensions;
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
using ErpServer;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Crm.Autofac;
using Integration.Crm.Engine;
using Integration.Google.Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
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
using Quartz;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;
using System.Security.Claims;
using System.Text.Encodings.Web;
using XAPI;
using XAPI.Autofac;
using XAPI.Services;
using XAPI.Services.PhoneSystemListener;
using XAPI.Services.SystemInformation;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// The management console's web host (067) as it hosts the administration API, until 067 joins:
/// UsePhoneSystemHost over the run's app data folder with the modules 067 registers for the parts
/// in the build and XAPIModule, MVC with AddXAPI(), the CORS and output-cache policies the
/// controllers name, the console's access policies (<see cref="ConsolePolicyProvider"/>) and model-state filter, Quartz
/// with the used-space jobs under the keys the API triggers, and a test sign-in whose claims are
/// the ones 067's token carries: the basic claims and 040's ClaimsService's for the signed-in
/// extension, asked from the caller's address. The container's start sets the API's in-process
/// services going. The ERP licence server and the activation service are the refusing stand-in
/// (stubs/ErpServer), which ERP_URL_OVERRIDE and ACTIVATION_URL_OVERRIDE point at. One host a test
/// run; each test works on objects and parameters of its own and removes them.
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
        SystemctlState = Part010.Systemctl.FreshState("postgresql", "nginx");
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        // The template catalogues (030) load from Data/Http/Templates, laid out as the README's settings step does.
        var shipped = Path.Combine(dir.FullName, "030_SOLLAVEXConfigurationTemplates", "Templates");
        foreach (var file in Directory.GetFiles(shipped, "*.xml", SearchOption.AllDirectories))
        {
            var to = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to, true);
        }
        erp = ErpServerStandIn.StartAsync().GetAwaiter().GetResult();
        TestEnvironment.ResetQuartzLogging();
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "XapiTests", LogFilename = "XapiTests.log" }, b =>
            {
                b.RegisterModule<FilesystemModule>();
                b.RegisterModule<SollavexRecordingsModule>();
                b.RegisterModule<XAPIModule>();
                b.RegisterModule<_BRIVOLIA.Integration.Trunks.Autofac.TrunksIntegrationModule>();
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
                    services.AddAuthorization();
                    services.AddSingleton<IAuthorizationPolicyProvider, ConsolePolicyProvider>();
                    services.AddQuartz(q =>
                    {
                        q.SchedulerName = "XapiTests" + Guid.NewGuid().ToString("N");
                        // 067's used-space jobs, under the keys the API triggers.
                        foreach (var (key, minutes) in new[] { ("CHATS_USED_SPACE", 30), ("RECORDINGS_USED_SPACE", 30), ("VMAIL_USED_SPACE", 30), ("LOGS_USED_SPACE", 10) })
                            q.ScheduleJob<UsedSpaceJob>(t => t.WithSimpleSchedule(x => x.WithIntervalInMinutes(minutes).RepeatForever().WithMisfireHandlingInstructionFireNow()), j => j.WithIdentity(key));
                    });
                    services.AddQuartzHostedService();
                    services.AddSingleton<IScheduler>(prov => prov.GetRequiredService<ISchedulerFactory>().GetScheduler().Result);
                    // The console's global filter: an action whose bound parameters failed validation is answered 400.
                    services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(o => o.Filters.Add(new ModelStateValidation()));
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
        built.Start();
        TestEnvironment.ResetQuartzLogging();
        // The API's in-process services, set going with the container as the console's start does:
        // the phone-system listener, the system information, the licence (reloaded on LICENSE_NOTIFY)
        // and the caches that follow the configuration's notifications.
        foreach (var service in new[] { typeof(PhoneSystemListenerService), typeof(ISystemInformationService), typeof(ILicenseServiceEx), typeof(UsersCache), typeof(RightsCache), typeof(ISystemOwnerWatcherService), typeof(XAPI.Wizards.LiveChatCounter) })
            built.Services.GetRequiredService(service);
        var ps = built.Services.GetRequiredService<IPhoneSystem>();
        // An installed phone system knows its version...
        if (ps.GetParameterValue("VERSION") == null) ps.SetParameter("VERSION", "20.0.4.100");
        // ... and its extension number length.
        if (ps.GetParameterValue("ENL") == null) ps.SetParameter("ENL", "3");
        // ... and the address its web server is reached at (the tokens it issues name it).
        if (ps.GetParameterValue("WEB_ROOT_EXT_SEC") == null) ps.SetParameter("WEB_ROOT_EXT_SEC", "https://127.0.0.1:5001");
        // ... and its SIP domain.
        if (ps.GetParameterValue("SIPDOMAIN") == null) ps.SetParameter("SIPDOMAIN", "pbx.test.local");
        // The ERP licence server and the activation service are the refusing stand-in.
        ps.SetParameter("ERP_URL_OVERRIDE", erp.BaseUrl);
        ps.SetParameter("ACTIVATION_URL_OVERRIDE", erp.BaseUrl);
        // The system owner's own extension, which a global admin's requests are made as.
        Member(ps, Owner, "system_owners");
        return built;
    });

    static ErpServerStandIn erp;

    /// <summary>The systemctl stand-in's state folder.</summary>
    public static string SystemctlState { get; private set; }

    /// <summary>The refusing ERP licence server stand-in the API is pointed at.</summary>
    public static ErpServerStandIn Erp => host.Value is null ? null : erp;

    /// <summary>The system owner's extension.</summary>
    public const string Owner = "000";

    public static IServiceProvider Services => host.Value.Services;

    public static IPhoneSystem Ps => Services.GetRequiredService<IPhoneSystem>();

    public static void Stop()
    {
        if (!host.IsValueCreated) return;
        host.Value.StopAsync().GetAwaiter().GetResult();
        host.Value.Dispose();
        erp.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// A client signed in as the extension <paramref name="user"/>. With <paramref name="role"/> (its
    /// first name before a comma), the extension is made, or kept, a member of the default group in
    /// that role (system_owners, system_admins, group_owners, managers, receptionists, users), the role
    /// its claims come from.
    /// </summary>
    public static HttpClient Client(string user = Owner, string role = null)
    {
        if (role != null) Member(Ps, user, role.Split(',')[0]);
        var client = host.Value.GetTestClient();
        client.DefaultRequestHeaders.Add("X-Test-User", user);
        return client;
    }

    /// <summary>Makes the extension <paramref name="number"/>, if missing, a member of the default group in <paramref name="role"/>.</summary>
    static void Member(IPhoneSystem ps, string number, string role)
    {
        var group = ps.RootGroup();
        if (group == null)
        {
            group = ps.GetTenant().CreateGroup("__DEFAULT__",
                [.. new[] { "system_owners", "system_admins", "group_owners", "managers", "receptionists", "users" }.Select(r => new RoleDescription { Name = r, RightsData = $"<role name=\"{r}\"/>" })]);
            group.Save();
        }
        var ext = ps.GetDNByNumber(number) as Extension ?? ps.GetTenant().CreateExtension(number);
        var tag = $"<role name=\"{role}\"/>";
        if (ext.ID != 0 && ext.GroupMembership.Any(m => m.Group?.ID == group.ID && m.RoleTag == tag)) return;
        ext.GroupMembership = [.. ext.GroupMembership.Where(m => m.Group?.ID != group.ID), group.CreateGroupMember(ext, tag)];
        ext.Save();
    }

    /// <summary>
    /// Signs the request in as the extension its test header names, with the claims 067's token
    /// issue gives it: the basic claims and 040's ClaimsService's, for the caller's address and the
    /// web client. No header or no such extension, no sign-in.
    /// </summary>
    sealed class TestSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.TryGetValue("X-Test-User", out var user))
                return Task.FromResult(AuthenticateResult.NoResult());
            using var dn = Context.RequestServices.GetRequiredService<IPhoneSystem>().GetDNByNumber(user.ToString());
            if (dn is not Extension)
                return Task.FromResult(AuthenticateResult.Fail("no such extension"));
            var claims = AuthenticationExtensions.GetBasicClaims(dn.Number, Guid.NewGuid().ToString("N"));
            claims.AddRange(Context.RequestServices.GetRequiredService<IClaimsService>().GetClaims(dn, new TokenRequestContext(Context.GetRemoteIp(), "Webclient")));
            var identity = new ClaimsIdentity(claims, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }

    /// <summary>The console's model-state filter (067): an action whose bound parameters failed validation does not run; 400 with the errors.</summary>
    sealed class ModelStateValidation : Microsoft.AspNetCore.Mvc.Filters.ActionFilterAttribute
    {
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
                context.Result = new Microsoft.AspNetCore.Mvc.BadRequestObjectResult(context.ModelState);
        }
    }

    /// <summary>The console's used-space job (067): the sizes of the key's folders, summed into the parameter of that name.</summary>
    [DisallowConcurrentExecution]
    sealed class UsedSpaceJob(IPhoneSystem ps) : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            var key = context.JobDetail.Key.Name;
            string[] folders = key switch
            {
                "CHATS_USED_SPACE" => [Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat")],
                "RECORDINGS_USED_SPACE" => [ps.GetRecordingPath()],
                "VMAIL_USED_SPACE" => [ps.GetVoicemailPath()],
                _ => [Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs"), Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs")],
            };
            var size = 0UL;
            foreach (var folder in folders)
                size += Utilities.GetDirectorySize(folder, "*");
            ps.SetParameter(key, size.ToString());
            return Task.CompletedTask;
        }
    }
}
