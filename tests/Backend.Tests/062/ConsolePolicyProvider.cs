using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using SOLLAVEX.Configuration;
using static ExtensionUtils.PhonesystemExtensions;

namespace Backend.Tests.Part062;

/// <summary>
/// The management console's access policies (067's CustomPolicyProvider, which can't be built
/// here before 067 joins): the same policy names, each asking for the same roles of the token, with
/// the same multi-company rules for reports and queues. The console reads the company mode when it
/// starts; the one test host a run serves both modes, so the policies of each mode are made when
/// that mode is first met.
/// </summary>
internal sealed class ConsolePolicyProvider(IPhoneSystem phoneSystem) : IAuthorizationPolicyProvider
{
    readonly System.Collections.Concurrent.ConcurrentDictionary<bool, DefaultAuthorizationPolicyProvider> byMode = new();

    DefaultAuthorizationPolicyProvider Fallback => byMode.GetOrAdd(phoneSystem.IsMultiCompanyMode(), Build);

    static DefaultAuthorizationPolicyProvider Build(bool isMulticompany)
    {
        var options = Options.Create(new AuthorizationOptions());
        var roles = new Dictionary<string, string[]>
        {
            ["SBC.Read"] = ["AdminApp", "Trunks", "MyUser", "Users"],
            ["SBC.ReadWrite"] = ["AdminApp", "Trunks"],
            ["MyUser"] = ["MyUser"],
            ["MyGroup"] = ["MyGroup"],
            ["CustomPromptsRead"] = ["AdminApp", "Groups.Create", "Groups.Read", "Groups.ReadWrite", "PhoneSystemAdmin"],
            ["Parameters"] = ["AdminApp", "GlobalAdmin", "Admin"],
            ["Groups.Read"] = ["AdminApp", "Groups.Read", "Groups.Create", "Groups.ReadWrite"],
            ["Groups.ReadWrite"] = ["AdminApp", "Groups.Create", "Groups.ReadWrite"],
            ["Groups.Create"] = ["AdminApp", "Groups.Create"],
            ["X.Trunks"] = ["AdminApp", "Trunks"],
            ["X.Fxs"] = ["AdminApp", "Trunks"],
            ["X.OutboundRules"] = ["AdminApp", "Trunks"],
            ["Parkings"] = ["AdminApp", "GlobalAdmin", "Admin"],
            ["XRecordings"] = ["GlobalAdmin", "AdminApp"],
            ["X.Contacts"] = ["Admin", "AdminApp"],
            ["X.RingGroups"] = ["AdminApp", "PhoneSystemAdmin", "Reports"],
            ["X.RingGroups.ReadWrite"] = ["AdminApp", "PhoneSystemAdmin"],
            ["X.Peers"] = ["AdminApp", "GlobalAdmin", "MyGroup", "App", "MyUser"],
            ["Users"] = ["AdminApp", "Users"],
            ["WebsiteLinks"] = ["AdminApp", "GlobalAdmin", "Trunks"],
            ["Apps.Read"] = ["Apps.Read", "Apps.ReadWrite"],
            ["Apps.ReadWrite"] = ["Apps.ReadWrite"],
            ["AuditLog"] = ["Admin", "GlobalAdmin", "AdminApp"],
            ["InboundRulesReport"] = ["Admin", "AdminApp"],
            ["Directory"] = ["Admin", "GlobalAdmin", "AdminApp"],
            ["X.AdminLicense"] = ["AdminApp", "Admin"],
            ["X.Admin"] = ["AdminApp", "Admin"],
            ["X.GlobalAdmin"] = ["AdminApp", "GlobalAdmin"],
            ["X.GroupOwnerLicense"] = ["GroupOwner"],
            ["CallFlowApp"] = ["CallFlowApp"],
            ["MachineAdmin"] = ["MachineAdmin"],
            ["X.EventLogs"] = ["AdminApp", "Users"],
            ["Paid"] = ["Paid"],
            ["Enterprise"] = ["Enterprise"],
            ["SingleCompany"] = ["SingleCompany"],
            ["Updates"] = ["AdminApp", "Admin"],
            ["BackupAndRestore"] = ["GlobalAdmin", "Admin", "AdminApp"],
        };
        foreach (var (name, names) in roles)
            options.Value.AddPolicy(name, policy => policy.RequireRole(names));

        // Queues: reads, deletes and OPTIONS pass; other methods ask for Paid, on premises and under multi-company alike.
        bool PaidOrAllowed(AuthorizationHandlerContext context, string[] allowedMethods)
        {
            var httpContext = context.Resource as HttpContext ?? (context.Resource as AuthorizationFilterContext)?.HttpContext;
            if (httpContext == null) return false;
            if (httpContext.Request.Method == HttpMethods.Options || allowedMethods.Contains(httpContext.Request.Method)) return true;
            return context.User.IsInRole("Paid");
        }

        options.Value.AddPolicy("X.Reports", builder =>
        {
            builder.RequireRole("AdminApp", "GlobalAdmin", "Reports");
            if (!isMulticompany) builder.RequireRole("Paid");
        });
        options.Value.AddPolicy("X.Queues", builder => builder.RequireRole("AdminApp", "PhoneSystemAdmin", "Reports")
            .RequireAssertion(context => PaidOrAllowed(context, [HttpMethods.Get, HttpMethods.Delete])));
        options.Value.AddPolicy("X.Queues.ReadWrite", builder => builder.RequireRole("AdminApp", "PhoneSystemAdmin")
            .RequireAssertion(context => PaidOrAllowed(context, [HttpMethods.Get, HttpMethods.Delete])));
        options.Value.AddPolicy("X.Ivrs", builder => builder.RequireRole("AdminApp", "PhoneSystemAdmin"));
        options.Value.AddPolicy("X.HotelServices", builder => builder.RequireRole("AdminApp", "Admin"));
        return new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => Fallback.GetDefaultPolicyAsync();

    public Task<AuthorizationPolicy> GetFallbackPolicyAsync() => Fallback.GetFallbackPolicyAsync();

    public Task<AuthorizationPolicy> GetPolicyAsync(string policyName) => Fallback.GetPolicyAsync(policyName);
}
