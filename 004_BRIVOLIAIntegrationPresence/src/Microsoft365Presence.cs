/*
 * Handles delegated MSAL authorization for reading presence and builds Graph clients that use it.
 * GetApp builds one confidential client per application ID, tenant and certificate thumbprint and
 * connects its token caches. Authorize redeems an authorization code and stores the account's home
 * account ID in the PRESENCE_SYNC_PROFILE parameter. GetTokenAsync later uses that stored ID to
 * get tokens silently, so it fails until Authorize has succeeded. Deauthorize removes the account
 * and the parameter. Authorize and Deauthorize both raise Updated.
 */
using Azure.Core;
using Graph.Access;
using Graph.Access.Configuration;
using Microsoft.Identity.Client;
using Microsoft.Identity.Web.TokenCacheProviders;
using System.Collections.Concurrent;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Integration.Presence;

class Microsoft365Presence(IMicrosoft365ConfigurationRepository repository, IPhoneSystem phoneSystem, IMsalTokenCacheProvider msalTokenCacheProvider, IHttpClientFactory httpClientFactory) : IMicrosoft365Presence
{
    public event EventHandler? Updated;

    readonly IMicrosoft365ConfigurationRepository repository = repository;
    readonly IPhoneSystem phoneSystem = phoneSystem;
    readonly IMsalTokenCacheProvider msalTokenCacheProvider = msalTokenCacheProvider;
    readonly IHttpClientFactory httpClientFactory = httpClientFactory;

    /// <summary>
    /// Keyed by the configuration tuple, so a new application ID, tenant or certificate produces a
    /// new app. Apps built for earlier values stay in the dictionary.
    /// </summary>
    readonly ConcurrentDictionary<(string ApplicationId, string TenantId, string Thumbprint), IConfidentialClientApplication> apps = new();

    static readonly string[] PresenseScopes = ["Presence.Read.All"];

    IConfidentialClientApplication GetApp()
    {
        var config = repository.ReadConfig();
        // The certificate is read on every call, before the ID checks, because its thumbprint is
        // part of the cache key.
        var cert = Microsoft365AuthorizationToolkit.GetAccessCertValue(phoneSystem);

        if (string.IsNullOrEmpty(config.Public.ApplicationId))
            throw new Exception("Application ID is not set");

        if (string.IsNullOrEmpty(config.TenantId))
            throw new Exception("Tenant ID is not set");

        return apps.GetOrAdd((config.Public.ApplicationId, config.TenantId, cert.Thumbprint), data =>
        {
            // Redirect URI is the WEB_ROOT_EXT_SEC parameter followed by "oauth2presence". It has
            // to be the URI used when the authorization code was obtained.
            var url = phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC") + "oauth2presence";

            var app = ConfidentialClientApplicationBuilder
                .Create(data.ApplicationId)
                .WithRedirectUri(url)
                .WithHttpClientFactory(new HttpClientFactoryAdaptor(httpClientFactory))
                .WithCertificate(cert)
                .WithTenantId(data.TenantId)
                .Build();

            // Both caches go through the shared provider, so the account stored by Authorize can
            // later be found by GetAccountAsync and refreshed by AcquireTokenSilent.
            msalTokenCacheProvider.Initialize(app.UserTokenCache);
            msalTokenCacheProvider.Initialize(app.AppTokenCache);

            return app;
        });
    }

    public async Task<AuthenticationResult> Authorize(string authorizationCode, CancellationToken cancellationToken)
    {
        var app = GetApp();

        var result = await app
            .AcquireTokenByAuthorizationCode(PresenseScopes, authorizationCode)
            .ExecuteAsync(cancellationToken);

        // HomeAccountId.Identifier is the key that Deauthorize and GetTokenAsync later pass to
        // GetAccountAsync.
        phoneSystem.SetParameter("PRESENCE_SYNC_PROFILE", result.Account.HomeAccountId.Identifier);

        Updated?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public async Task Deauthorize(CancellationToken cancellationToken)
    {
        // Does nothing when never authorized, and raises no Updated event in that case.
        if (string.IsNullOrEmpty(phoneSystem.GetParameterValue("PRESENCE_SYNC_PROFILE")))
            return;

        var app = GetApp();

        var account = await app.GetAccountAsync(phoneSystem.GetParameterValue("PRESENCE_SYNC_PROFILE"));
        if (account is not null)
            await app.RemoveAsync(account);

        // The parameter is deleted even when the account was not in the token cache.
        phoneSystem.DeleteParameter("PRESENCE_SYNC_PROFILE", null);

        Updated?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask<AccessToken> GetTokenAsync(CancellationToken token)
    {
        // A missing parameter means Authorize has not run, and it throws before any MSAL call.
        var accountId = phoneSystem.GetParameterValue("PRESENCE_SYNC_PROFILE") ?? throw new Exception("Not authorized");

        var app = GetApp();

        var account = await app.GetAccountAsync(accountId) ?? throw new Exception("Account not found");

        var result = await app
            .AcquireTokenSilent(PresenseScopes, account)
            .ExecuteAsync(token);

        return new AccessToken(result.AccessToken, result.ExpiresOn);
    }

    /// <summary>
    /// Adapts the Azure.Core delegate shape, which carries a TokenRequestContext, to the
    /// context-free GetTokenAsync.
    /// </summary>
    ValueTask<AccessToken> GetTokenAsync(TokenRequestContext context, CancellationToken token) => GetTokenAsync(token);

    /// <summary>
    /// Every client gets a new factory HttpClient. The synchronous credential path blocks on the
    /// same asynchronous token call.
    /// </summary>
    public Microsoft.Graph.GraphServiceClient CreateClient() => new(httpClientFactory.CreateClient(),
        DelegatedTokenCredential.Create((context, token) => GetTokenAsync(context, token).AsTask().Result, GetTokenAsync));
}
