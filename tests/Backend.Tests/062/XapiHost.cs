using _BRIVOLIA.Authorization;
using Backend.Tests.Part067;
using ErpServer;
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using System.Net;
using System.Net.Http.Headers;

namespace Backend.Tests.Part062;

/// <summary>
/// The administration API as the phone system runs it: inside 067's web host (Program.CreateHostBuilder,
/// see Part067.ManagementConsoleHost), so 062's tests share 067's collection. Before its first use the
/// run's app data folder gets what an installed system has (the systemctl stand-in's services, 030's
/// shipped templates, the parameters below), and the ERP licence server and the activation service
/// are the refusing stand-in (stubs/ErpServer), which ERP_URL_OVERRIDE and ACTIVATION_URL_OVERRIDE
/// point at. A client signs in as 067's login does: 040's login service issues the access token
/// (its basic claims and ClaimsService's for the extension), which 067's bearer check takes.
/// Each test works on objects and parameters of its own and removes them.
/// </summary>
/// <summary>062's tests run in 067's collection (one host a run); the name stays for the tests that name it.</summary>
internal static class XapiCollection
{
    public const string Name = ManagementConsoleCollection.Name;
}

internal static class XapiHost
{
    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        // The OS service manager is the systemctl stand-in, as in 010's tests.
        SystemctlState = Part010.Systemctl.FreshState("postgresql", "nginx");
        // The template catalogues (030) load from Data/Http/Templates, laid out as the README's settings step does.
        var shipped = Path.Combine(dir.FullName, "030_SOLLAVEXConfigurationTemplates", "Templates");
        foreach (var file in Directory.GetFiles(shipped, "*.xml", SearchOption.AllDirectories))
        {
            var to = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to, true);
        }
        erp = ErpServerStandIn.StartAsync().GetAwaiter().GetResult();
        var built = ManagementConsoleHost.Host;
        built.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(() => erp.DisposeAsync().AsTask().GetAwaiter().GetResult());
        var ps = built.Services.GetRequiredService<IPhoneSystem>();
        // An installed phone system knows its version...
        if (ps.GetParameterValue("VERSION") == null) ps.SetParameter("VERSION", "20.0.4.100");
        // ... and its extension number length.
        if (ps.GetParameterValue("ENL") == null) ps.SetParameter("ENL", "3");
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

    /// <summary>
    /// A client signed in as the extension <paramref name="user"/>. With <paramref name="role"/> (its
    /// first name before a comma), the extension is made, or kept, a member of the default group in
    /// that role (system_owners, system_admins, group_owners, managers, receptionists, users), the role
    /// its claims come from.
    /// </summary>
    public static HttpClient Client(string user = Owner, string role = null)
    {
        if (role != null) Member(Ps, user, role.Split(',')[0]);
        var client = Anonymous();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SignIn(user));
        return client;
    }

    /// <summary>A client with no sign-in.</summary>
    public static HttpClient Anonymous() => new() { BaseAddress = host.Value is null ? null : ManagementConsoleHost.BaseAddress };

    /// <summary>
    /// The access token 067's login gives the extension (040's login service, with no password, as
    /// the console's support login asks it), for a caller on this machine.
    /// </summary>
    static string SignIn(string user)
    {
        using var scope = Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        context.Request.Headers.UserAgent = "Part062 tests";
        var result = scope.ServiceProvider.GetRequiredService<ILoginService>().Login(context, new Login { Username = user }).GetAwaiter().GetResult();
        return result.AccessToken.Token;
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
}
