/*
 * Builds Graph clients that ask the access token manager for a token on every request: for the
 * configured tenant, or for a tenant given by its id. Tokens are only sent to the Graph host.
 */
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Graph.Access;

public sealed class GraphServiceClientFactory(IMicrosoft365AccessTokenManager tokenManager, IHttpClientFactory httpClientFactory) : IGraphServiceClientFactory
{
    public GraphServiceClient CreateClient() => Create(token => tokenManager.GetAsync(token));

    public GraphServiceClient CreateClient(string tenantId) => Create(token => tokenManager.GetAsync(tenantId, token));

    private GraphServiceClient Create(Func<CancellationToken, Task<string>> getToken) =>
        new(httpClientFactory.CreateClient(), new BaseBearerTokenAuthenticationProvider(new TokenProvider(getToken)));

    private sealed class TokenProvider(Func<CancellationToken, Task<string>> getToken) : IAccessTokenProvider
    {
        public AllowedHostsValidator AllowedHostsValidator { get; } = new(["graph.microsoft.com"]);

        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null,
            CancellationToken cancellationToken = default)
        {
            return AllowedHostsValidator.IsUrlHostValid(uri) ? getToken(cancellationToken) : Task.FromResult(string.Empty);
        }
    }
}
