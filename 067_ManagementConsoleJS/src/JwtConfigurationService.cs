/*
 * Builds the JWT bearer options for the default scheme by hand, post-configures them and places
 * them in the options cache, so the bearer handler picks up this instance and its two event hooks.
 * On message receipt, endpoints marked with AllowTokenInQueryAttribute may supply the token from a
 * form field or a query parameter instead of the Authorization header; other endpoints keep the
 * handler's default header lookup. After the token itself validates, ValidateLastUpdated checks
 * the principal against current phone system state and fails the token when it no longer matches.
 * This must run before the scheme's options are first resolved, since TryAdd leaves an already
 * cached entry in place.
 */
namespace ManagementConsoleJS;
using System.Security.Claims;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.UserData.TokenStorage;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;
using SOLLAVEX.Configuration;
using XAPI.Filters;

internal class JwtConfigurationService
{
    /// <summary>
    /// Supplies an extension's current role level, which ValidateLastUpdated compares against the
    /// MaxRole claim carried in the token.
    /// </summary>
    private readonly IUserGroupRolesService userLevelCache;
    private readonly IPhoneSystem _phoneSystem;

    public JwtConfigurationService(
        JwtBearerPostConfigureOptions postConfigureOptions,
        IOptionsMonitorCache<JwtBearerOptions> optionsCache,
        IUserGroupRolesService userLevelCache,
        IJwtTokenService tokenService,
        IPhoneSystem phoneSystem
    )
    {
        this.userLevelCache = userLevelCache;
        this._phoneSystem = phoneSystem;
        // Validation parameters come from the token service, so accepted tokens are checked with
        // the same settings used to issue them.
        var jwtBearerOptions = new JwtBearerOptions
        {
            TokenValidationParameters = tokenService.AccessTokenValidationParameters,
            Events = new JwtBearerEvents
            {
                OnMessageReceived = async context =>
                {
                    var httpContext = context.HttpContext;
                    var endpoint = httpContext.GetEndpoint();
                    // Leaving context.Token unset in any early return lets the handler fall back
                    // to reading the Authorization header.
                    if (endpoint is null)
                    {
                        return;
                    }

                    var tokenInQueryAllowed = endpoint.Metadata.OfType<AllowTokenInQueryAttribute>().FirstOrDefault();
                    if (tokenInQueryAllowed is null)
                    {
                        return;
                    }

                    // Due to the way JwtBearerEvents work, we first need to check if it's in the body as a 
                    // non compliant token is OK (including being breaking of other sections of the JWT standard) if the body value is explicitly opted in
                    if (tokenInQueryAllowed.IsBody)
                    {
                        var request = context.HttpContext.Request;
                        // Buffering lets the body be rewound and read again by later model binding
                        // after the form is parsed here. ReadFormAsync expects a form content
                        // type.
                        request.EnableBuffering();
                        var bodyValues = await request.ReadFormAsync();
                        // A missing field or a null first value ends with 401; when the field is
                        // posted several times, only the first value is used.
                        if (
                            !bodyValues.TryGetValue(tokenInQueryAllowed.Name, out var bodyToken) ||
                            bodyToken.FirstOrDefault() is not { } newToken
                        )
                        {
                            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                            context.Fail("No token found");
                            return;
                        }

                        // Setting Token makes the handler validate this value instead of looking
                        // at the Authorization header.
                        context.Token = newToken;
                        return;
                    }

                    // Now check if it's a query, and whether we even should be using the query
                    // Borrowed from Microsoft Docs https://learn.microsoft.com/en-us/aspnet/core/signalr/authn-and-authz?view=aspnetcore-9.0#use-jwt-authentication-with-signalr
                    if (!context.Request.Query.TryGetValue(tokenInQueryAllowed.Name, out var accessToken))
                    {
                        // No such query parameter, so header authentication still applies.
                        return;
                    }

                    // A repeated parameter, as in ?x=a&x=b with Count 2, is rejected rather than
                    // picking one of the values.
                    if (accessToken.Count > 1)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        context.Fail(
                            $"Only one 'access_token' query string parameter can be defined. " +
                            $"However, {accessToken.Count:N0} were included in the request."
                        );
                        return;
                    }

                    var singleAccessToken = accessToken.Single();
                    if (string.IsNullOrWhiteSpace(singleAccessToken))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        context.Fail(
                            "The 'access_token' query string parameter was defined, " +
                            "but a value to represent the token was not included."
                        );
                        return;
                    }

                    context.Token = singleAccessToken;
                },
                OnTokenValidated = async context =>
                {
                    var principal = context.Principal;
                    // A missing principal or a failed state check rejects a token whose signature
                    // and lifetime already passed.
                    if (principal == null || !await ValidateLastUpdated(principal, context.HttpContext))
                        context.Fail("Token has been invalidated");
                },
            }
        };
        postConfigureOptions.PostConfigure(JwtBearerDefaults.AuthenticationScheme, jwtBearerOptions);
        optionsCache.TryAdd(JwtBearerDefaults.AuthenticationScheme, jwtBearerOptions);
    }

    /// <summary>
    /// Returns whether the token still matches phone system state. Tenant tokens are judged by
    /// their number alone. User tokens are judged by role: MyUser and App tokens go through DN and
    /// jti checks, three roles are accepted outright, and any other principal is rejected.
    /// </summary>
    private async Task<bool> ValidateLastUpdated(ClaimsPrincipal principal, HttpContext httpContext)
    {
        string tenant = principal.FindFirstValue("Tenant");
        // A tenant token stays valid only while its number still resolves to a Group; the DN is
        // disposed once checked.
        if (!string.IsNullOrEmpty(tenant))
        {
            using (var dnByNumber = this._phoneSystem.GetDNByNumber(tenant))
                return dnByNumber is Group;
        }
        else
        {
            string name = principal.Identity?.Name;
            if (name == null)
                return false;

            // These roles are accepted on name alone, with no jti or DN check.
            if (principal.IsInRole("AdminApp") || principal.IsInRole("Microsoft365") ||
                principal.IsInRole("GoogleWorkspace"))
                return true;

            string jti = principal.FindFirstValue("jti");
            if (jti == null)
                return false;

            // MyUser is tested before App, so a principal holding both roles takes this branch.
            if (principal.IsInRole("MyUser"))
            {
                using (DN dn = this._phoneSystem.GetDNByNumber(name))
                {
                    if (!(dn is Extension))
                        return false;
                    
                    string role = principal.FindFirstValue("MaxRole");
                    if (string.IsNullOrEmpty(role))
                        return false;
                    
                    // An unknown MaxRole gives -1 and rejects the token. If MaxRole maps to index
                    // 2 while the extension's current level is 1, the token claims more than the
                    // user now has and is rejected.
                    int roleIndex = GroupHelper.RoleIndex(role);
                    if (roleIndex == -1)
                        return false;

                    int levelByUser = this.userLevelCache.GetExtensionRole(dn).Item1;
                    if (roleIndex > levelByUser)
                        return false;

                    // A jti equal to the extension's last-updated value is accepted directly;
                    // otherwise the refresh token service decides, and the request's cancellation
                    // token is passed on.
                    if (jti == dn.GetLastUpdated())
                        return true;

                    IRefreshTokenService requiredService = httpContext.RequestServices.GetRequiredService<IRefreshTokenService>();
                    return await requiredService.IsTokenValid(jti, httpContext.RequestAborted);
                }
            }
            else if (principal.IsInRole("App"))
            {
                using DN dnByNumber = this._phoneSystem.GetDNByNumber(name);

                if (!(dnByNumber is RoutePoint))
                    return false;
                
                // App tokens have no refresh fallback: they stay valid only while the route
                // point's last-updated value equals the jti.
                return jti == dnByNumber.GetLastUpdated();
            }
            else
                return false;
        }
    }
}
