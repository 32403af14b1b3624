/*
 * Gets application access tokens for Graph from the sign-in service with the application id and
 * the access certificate. One confidential client is kept per application id, tenant and
 * certificate, and its token cache answers until the token expires, unless the cache is skipped.
 * The calls without an application id take it from the configuration, and the call without a
 * tenant also takes the configured tenant. A reset drops every client with its tokens; it also
 * runs when the configuration's ResetCache signal arrives, as after a new certificate is saved.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Graph.Access.Configuration;
using Microsoft.Identity.Client;
using SOLLAVEX.Configuration;

namespace Graph.Access;

public sealed class Microsoft365AccessTokenManager : IMicrosoft365AccessTokenManager, IDisposable
{
    private static readonly string[] GraphScopes = ["https://graph.microsoft.com/.default"];
    private readonly IMicrosoft365ConfigurationRepository _repository;
    private readonly IPhoneSystem _phoneSystem;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConcurrentDictionary<(string ApplicationId, string TenantId, string Thumbprint), IConfidentialClientApplication> _apps = new();

    public Microsoft365AccessTokenManager(IMicrosoft365ConfigurationRepository repository, IPhoneSystem phoneSystem, IHttpClientFactory httpClientFactory)
    {
        _repository = repository;
        _phoneSystem = phoneSystem;
        _httpClientFactory = httpClientFactory;
        _repository.ResetCache += Repository_ResetCache;
    }

    public void Dispose() => _repository.ResetCache -= Repository_ResetCache;

    private void Repository_ResetCache(object? sender, EventArgs e) => ResetAccessToken();

    public async Task<string> GetAsync(string applicationId, string tenantId, X509Certificate2 cert, bool skipCache = false,
        CancellationToken cancellationToken = default)
    {
        var app = _apps.GetOrAdd((applicationId, tenantId, cert.Thumbprint), key => ConfidentialClientApplicationBuilder
            .Create(key.ApplicationId)
            .WithCertificate(cert)
            .WithTenantId(key.TenantId)
            .WithHttpClientFactory(new HttpClientFactoryAdaptor(_httpClientFactory))
            .Build());
        var result = await app.AcquireTokenForClient(GraphScopes)
            .WithForceRefresh(skipCache)
            .ExecuteAsync(cancellationToken);
        return result.AccessToken;
    }

    public Task<string> GetAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        var applicationId = _repository.ReadConfig().Public.ApplicationId;
        if (string.IsNullOrWhiteSpace(applicationId))
            throw new InvalidOperationException("Application ID is not set");
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("Tenant ID is not set");
        return GetAsync(applicationId, tenantId, Microsoft365AuthorizationToolkit.GetAccessCertValue(_phoneSystem), false, cancellationToken);
    }

    public Task<string> GetAsync(CancellationToken token = default) => GetAsync(_repository.ReadConfig().TenantId, token);

    public void ResetAccessToken() => _apps.Clear();

    public async Task<string[]> GetRolesAsync(CancellationToken token = default)
    {
        return (await GetAsync(token)).GetRoles();
    }
}

public static class AccessTokenExtensions
{
    /// <summary>The application roles an access token grants (its payload's "roles").</summary>
    public static string[] GetRoles(this string accessToken)
    {
        // The token is a JWT: its payload (the second dot-separated part, base64url) lists the
        // granted application roles under "roles".
        var parts = accessToken.Split('.');
        if (parts.Length < 2)
            return [];
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var json = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(payload));
        return json.RootElement.TryGetProperty("roles", out var roles) && roles.ValueKind == System.Text.Json.JsonValueKind.Array
            ? roles.EnumerateArray().Select(r => r.GetString()).Where(r => r != null).ToArray()
            : [];
    }
}
