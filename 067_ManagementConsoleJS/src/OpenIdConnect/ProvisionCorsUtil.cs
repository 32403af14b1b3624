/*
 * On construction, looks up the already registered ProvisionPolicy CORS policy, throwing if it is
 * missing, and replaces its origins with the one integration URL the phone system reports.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Options;
using System;
using SOLLAVEX.Configuration;
using XAPI.Services;

namespace ManagementConsoleJS.OpenIdConnect;

public class ProvisionCorsUtil
{
    public ProvisionCorsUtil(IOptions<CorsOptions> options, IPhoneSystem phoneSystem)
    {
        var policy = options.Value.GetPolicy(Name) ?? throw new Exception("ProvisionPolicy was not added");
        policy.Origins.Clear();
        policy.Origins.Add(phoneSystem.GetIntegrationUrl());
    }

    public const string Name = "ProvisionPolicy";
}
