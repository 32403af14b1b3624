/*
 * Stand-in for the reCAPTCHA Enterprise client: keys.list (paged), keys.create and
 * assessments.create of the v1 REST API at recaptchaenterprise.googleapis.com, each a Google.Apis
 * request authorised by the builder's credential and sent over the HTTP handler of that
 * credential's own client (the one its token requests take).
 */
using Google.Api.Gax.ResourceNames;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Discovery;
using Google.Apis.Http;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Cloud.RecaptchaEnterprise.V1;

public sealed class RecaptchaEnterpriseServiceClientBuilder
{
    public GoogleCredential GoogleCredential { get; set; }

    /// <summary>
    /// The library's builder sends calls over gRPC by default. This one sends them as REST JSON
    /// through Google.Apis, reusing the inner handler of the credential's own HttpClient when the
    /// credential is a ServiceCredential that has one, and otherwise using a fresh
    /// HttpClientFactory.
    /// </summary>
    public RecaptchaEnterpriseServiceClient Build()
    {
        var inner = (GoogleCredential?.UnderlyingCredential as ServiceCredential)?.HttpClient?.MessageHandler?.InnerHandler;
        var factory = inner == null ? new HttpClientFactory() : new SharedHandlerFactory(inner);
        return new RecaptchaEnterpriseServiceClient(new RecaptchaEnterpriseService(new BaseClientService.Initializer
        {
            HttpClientInitializer = GoogleCredential,
            HttpClientFactory = factory
        }));
    }
}

/// <summary>Clients over one shared handler, which they do not dispose.</summary>
internal sealed class SharedHandlerFactory(HttpMessageHandler inner) : HttpClientFactory
{
    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new Forward(inner);

    private sealed class Forward(HttpMessageHandler inner) : HttpMessageHandler
    {
        /// <summary>
        /// disposeHandler is false, so disposing a client made by this factory leaves the shared
        /// inner handler usable, along with the credential's token client that relies on it.
        /// </summary>
        private readonly HttpMessageInvoker invoker = new(inner, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            invoker.SendAsync(request, cancellationToken);
    }
}

public class RecaptchaEnterpriseServiceClient
{
    private readonly RecaptchaEnterpriseService service;

    internal RecaptchaEnterpriseServiceClient(RecaptchaEnterpriseService service)
    {
        this.service = service;
    }

    public static IReadOnlyList<string> DefaultScopes { get; } = new[] { "https://www.googleapis.com/auth/cloud-platform" };

    public virtual async IAsyncEnumerable<Key> ListKeysAsync(ListKeysRequest request)
    {
        string pageToken = null;
        do
        {
            var page = await new RestRequest<ListKeysResponse>(service, "GET", "v1/{+parent}/keys", request.ParentAsProjectName.ToString(), null) { PageToken = pageToken }
                .ExecuteAsync().ConfigureAwait(false);
            foreach (var key in page.Keys ?? [])
            {
                yield return key;
            }
            pageToken = page.NextPageToken;
        } while (!string.IsNullOrEmpty(pageToken));
    }

    public virtual Task<Key> CreateKeyAsync(CreateKeyRequest request) =>
        new RestRequest<Key>(service, "POST", "v1/{+parent}/keys", request.ParentAsProjectName.ToString(), request.Key).ExecuteAsync();

    public virtual Task<Assessment> CreateAssessmentAsync(CreateAssessmentRequest request, CancellationToken cancellationToken) =>
        new RestRequest<Assessment>(service, "POST", "v1/{+parent}/assessments", request.ParentAsProjectName.ToString(), request.Assessment).ExecuteAsync(cancellationToken);
}

internal sealed class RecaptchaEnterpriseService : BaseClientService
{
    public RecaptchaEnterpriseService(Initializer initializer) : base(initializer)
    {
    }

    public override string Name => "recaptchaenterprise";

    public override string BaseUri => BaseUriOverride ?? "https://recaptchaenterprise.googleapis.com/";

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();
}

internal sealed class RestRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string method;
    private readonly string path;
    private readonly object body;

    public RestRequest(IClientService service, string method, string path, string parent, object body) : base(service)
    {
        this.method = method;
        this.path = path;
        this.body = body;
        Parent = parent;
        InitParameters();
    }

    [RequestParameter("parent", RequestParameterType.Path)]
    public string Parent { get; }

    [RequestParameter("pageToken", RequestParameterType.Query)]
    public string PageToken { get; set; }

    public override string MethodName => path;

    public override string HttpMethod => method;

    public override string RestPath => path;

    protected override object GetBody() => body;

    protected override void InitParameters()
    {
        base.InitParameters();
        RequestParameters.Add("parent", new Parameter { Name = "parent", IsRequired = true, ParameterType = "path" });
        RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", ParameterType = "query" });
    }
}
