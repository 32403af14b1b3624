/*
 * Registers the console's named authorization policies on the shared AuthorizationOptions when the
 * provider is constructed. Every later policy lookup is then delegated to a
 * DefaultAuthorizationPolicyProvider built over those same options. Most policies are plain role
 * lists, where holding any one listed role is enough. A few add a second requirement, such as the
 * Paid role or an assertion that depends on the HTTP method and on whether the phone system runs
 * in multi-company mode. That mode is read once, here in the constructor, and captured by the
 * policy closures, so a later mode change is only seen by a newly built provider.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using SOLLAVEX.Configuration;
using static ExtensionUtils.PhonesystemExtensions;

namespace ManagementConsoleJS;

internal class CustomPolicyProvider : IAuthorizationPolicyProvider
{
    public DefaultAuthorizationPolicyProvider FallbackPolicyProvider { get; }

    public CustomPolicyProvider(IOptions<AuthorizationOptions> options, IPhoneSystem phoneSystem)
    {
        bool isMulticompany = phoneSystem.IsMultiCompanyMode();
        
        // Maps each policy name to its roles. RequireRole with several roles passes when the user
        // holds at least one of them: a user with only Trunks satisfies SBC.ReadWrite, while a
        // user with only Users satisfies SBC.Read but not SBC.ReadWrite.
        var phoneSystemPolicies = new Dictionary<string, string[]>
        {
            // SBC
            ["SBC.Read"] = ["AdminApp", "Trunks", "MyUser", "Users"],
            ["SBC.ReadWrite"] = ["AdminApp", "Trunks"],

            // My Account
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

            // Recordings
            ["XRecordings"] = ["GlobalAdmin", "AdminApp"],

            ["X.Contacts"] = ["Admin", "AdminApp"],

            // Call Flow
            ["X.RingGroups"] = ["AdminApp", "PhoneSystemAdmin", "Reports"],
            ["X.RingGroups.ReadWrite"] = ["AdminApp", "PhoneSystemAdmin"],

            ["X.Peers"] = ["AdminApp", "GlobalAdmin", "MyGroup", "App", "MyUser"],
            ["Users"] = ["AdminApp", "Users"],

            // Website View
            ["WebsiteLinks"] = ["AdminApp", "GlobalAdmin", "Trunks"],

            // Apps
            ["Apps.Read"] = ["Apps.Read", "Apps.ReadWrite"],
            ["Apps.ReadWrite"] = ["Apps.ReadWrite"],
            
            // Audit log
            ["AuditLog"] = ["Admin", "GlobalAdmin", "AdminApp"],

            // Inbound Call Rules:
            ["InboundRulesReport"] = ["Admin", "AdminApp"],

            // Directory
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
        };

        var pbxPolicies = new Dictionary<string, string[]>
        {
            ["Updates"] = ["AdminApp", "Admin"],
            ["BackupAndRestore"] = ["GlobalAdmin", "Admin", "AdminApp"],
        };

        foreach (var (policyName, roles) in pbxPolicies)
        {
            // Each entry becomes a policy with a single role requirement. Adding a name that is
            // already registered replaces the earlier policy, so keys must stay unique across both
            // dictionaries.
            options.Value.AddPolicy(policyName, policy => { policy.RequireRole(roles); });
        }

        foreach (var (policyName, roles) in phoneSystemPolicies)
        {
            options.Value.AddPolicy(policyName, policy => { policy.RequireRole(roles); });
        }

        // The resource is the HttpContext under endpoint routing or an AuthorizationFilterContext
        // under MVC filters; any other resource yields false. OPTIONS and the listed methods pass
        // without the Paid role. Other methods need Paid in multi-company mode, and on premises
        // they need Paid unless alwaysAllowedInPremise is true.
        bool AlwaysAllowedInPremise(AuthorizationHandlerContext context, bool alwaysAllowedInPremise = false, string[] allowedMetods = null)
        {
            if (context.Resource is not HttpContext httpContext)
            {
                if (context.Resource is not AuthorizationFilterContext filterContext)
                    return false;
                httpContext = filterContext.HttpContext;
            }

            // OPTIONS always passes here, so CORS preflight requests are not blocked by the Paid
            // check.
            if (httpContext.Request.Method == HttpMethods.Options || allowedMetods.Contains(httpContext.Request.Method))
                return true;

            // Under multitenant, Paid is always required
            if (isMulticompany)
                return context.User.IsInRole("Paid");

            return alwaysAllowedInPremise || context.User.IsInRole("Paid");
        }

        // Reports
        options.Value.AddPolicy("X.Reports", builder =>
        {
            // Two RequireRole calls create two separate requirements that must both pass: one of
            // these three roles and, on premises only, also Paid.
            builder.RequireRole("AdminApp", "GlobalAdmin", "Reports");
            // only in premises
            if (!isMulticompany)
            {
                builder.RequireRole("Paid");
            }
        });
        
        // The role requirement and the assertion must both hold. On premises a Reports user
        // sending GET passes, while the same user sending POST also needs Paid, because
        // alwaysAllowedInPremise keeps its false default.
        options.Value.AddPolicy("X.Queues", (AuthorizationPolicyBuilder builder) =>
      {
          // Doesn't matter whether it's AdminApp or GlobalAdmin for the multitenancy as Queues are fully isolated
          // Accepting Reports user only for the Queues Reporting API (Read only) 
          builder.RequireRole("AdminApp", "PhoneSystemAdmin", "Reports").RequireAssertion(context => AlwaysAllowedInPremise(context, allowedMetods: [HttpMethods.Get, HttpMethods.Delete]));
      });

        // Same method rule as X.Queues, but without the Reports role, so read-only reporting users
        // are excluded.
        options.Value.AddPolicy("X.Queues.ReadWrite", (AuthorizationPolicyBuilder builder) =>
        {
            // Doesn't matter whether it's AdminApp or GlobalAdmin for the multitenancy as Queues are fully isolated
            builder.RequireRole("AdminApp", "PhoneSystemAdmin").RequireAssertion(context => AlwaysAllowedInPremise(context, allowedMetods: [HttpMethods.Get, HttpMethods.Delete]));
        });
        
        options.Value.AddPolicy("X.Ivrs", (AuthorizationPolicyBuilder builder) =>
        {
            // For both multicompany and non-multicompany modes, AdminApp and PhoneSystemAdmin user roles required
            builder.RequireRole("AdminApp", "PhoneSystemAdmin");
        });
        
        options.Value.AddPolicy("X.HotelServices", policy =>
        {
            policy.RequireRole("AdminApp", "Admin");
        });
        
        // Created after all AddPolicy calls and over the same options instance, so name lookups
        // find the policies registered above.
        FallbackPolicyProvider = new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
    {
        return FallbackPolicyProvider.GetDefaultPolicyAsync();
    }

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
    {
        return FallbackPolicyProvider.GetFallbackPolicyAsync();
    }

    /// <summary>
    /// The default provider returns null for a name that was never registered.
    /// </summary>
    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        return FallbackPolicyProvider.GetPolicyAsync(policyName);
    }
}
