/*
 * Keeps the web-visitor CORS policy's origin list in step with the phone system. The constructor
 * subscribes to its update, delete and insert events and builds the list once, and any later
 * change to S_WEBSITELINK rebuilds it. Origins come from the semicolon-separated
 * MYPHONE_C2C_CORS_URL parameter joined with the comma-separated pv_cors field of each
 * S_WEBSITELINK statistics row. The policy object is changed in place inside CorsOptions, so later
 * CORS checks see the rebuilt list; Dispose removes the handlers.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System;
using System.Threading.Channels;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using MyPhoneServer;
using MyPhoneServer.Http;
using MyPhoneServer.Common;
using Microsoft.Extensions.Caching.Memory;
using _BRIVOLIA.Authorization.Extensions;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;
using System.Reflection.Emit;
using ExtensionUtils;

namespace ManagementConsoleJS.MyPhone;

/// <summary>
/// Uses the CORS up-date pattern from here: https://docs.microsoft.com/en-us/aspnet/core/security/cors?view=aspnetcore-5.0#when-cors-is-evaluated
/// </summary>
internal class MyPhoneCorsUtil : IDisposable
{
    #region Dependencies
    const string AllowWebVisitorOrigin = "MYPHONE_C2C_CORS_URL";
    public const string WebVistiorPolicy = "MyPhoneCors";
    public const string ElectronDomain = "voipc://electron";

    private readonly CorsOptions _options;
    private readonly ILogger<MyPhoneCorsUtil> logger;
    private readonly IPhoneSystem _phoneSystem;
    #endregion

    public MyPhoneCorsUtil(ILogger<MyPhoneCorsUtil> logger, IOptions<CorsOptions> options, IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        this.logger = logger;
        _options = options.Value;
        phoneSystem.Updated += Root_Updated;
        phoneSystem.Deleted += Root_Updated;
        phoneSystem.Inserted += Root_Updated;

        UpdatePolicy();
    }

    public void Dispose()
    {
        _phoneSystem.Updated -= Root_Updated;
        _phoneSystem.Deleted -= Root_Updated;
        _phoneSystem.Inserted -= Root_Updated;
    }

    private void Root_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName == "S_WEBSITELINK")
        {
            UpdatePolicy();
        }
    }

    private string[] CombinedPolicies()
    {
        // A missing parameter gives an empty list. Empty segments left by a trailing semicolon
        // stay here and are dropped later by the trim-and-filter step.
        var config = _phoneSystem.GetParameterValue(AllowWebVisitorOrigin)?.Split(';') ?? [];

        using var statsArray = _phoneSystem.InitializeStatistics("S_WEBSITELINK").GetDisposer();
        var urls = statsArray.Select(stat => (stat["pv_cors"] ?? "").Split(",", StringSplitOptions.RemoveEmptyEntries)).SelectMany(x => x).ToArray();
        // Union drops exact duplicates and keeps first-seen order, e.g. config a;b with links b,c
        // gives a,b,c.
        return config.Union(urls).ToArray();
    }

    private void UpdatePolicy()
    {
        var policy = _options.GetPolicy(WebVistiorPolicy) ?? throw new Exception("WebVistiorPolicy was not added");
        policy.Origins.Clear();

        var policies = CombinedPolicies();
        if (policies.Length > 0)
        {
            // A literal * anywhere wins outright: the list becomes just *, and the Electron origin
            // is not appended.
            if (policies.Contains("*"))
            {
                logger.LogWarning("All CORS requests are allowed");
                policy.Origins.Add("*");
                return;
            }
            else
            {
                logger.LogInformation("[{WebVistiorPolicy}] {Policy}", WebVistiorPolicy, string.Join(";", policies));
                var policiesTyped = policies.Select(url => url.Trim().TrimEnd('/')).Where(url => !string.IsNullOrEmpty(url));
                foreach (var url in policiesTyped)
                {
                    // An entry that fails the absolute HTTP URL check is logged and skipped and
                    // does not stop the rebuild.
                    if (GenericValidators.IsAbsoulteHTTPUrl(url))
                        policy.Origins.Add(url);
                    else
                        logger.LogWarning("Non-http or invalid url found in CORS: {Url}", url);
                }
            }
        }

        // Reached both when the list is non-empty and when it is empty, so with nothing configured
        // the Electron origin is the only one allowed.
        policy.Origins.Add(ElectronDomain);
    }
}
