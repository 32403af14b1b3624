/*
 * Picks the IHttpClientProvider that matches the template's authentication type and builds it
 * through the Autofac-supplied delegates, passing the current context and authentication settings.
 */
using System.Net.Http.Headers;

namespace Integration.Crm.Engine;

internal class HttpClientProviderFactory
{
    private ProcessingContext _context;
    private Func<NoAuthHttpClientProvider> _noAuthFactory;
    private Func<ProcessingContext, ProtocolAuthentication, BasicAuthHttpClientProvider> _basicAuthFactory;
    private Func<ProcessingContext, ProtocolAuthentication, ScenarioAuthHttpClientProvider> _scenarioAuthFactory;
    
    public HttpClientProviderFactory(
        ProcessingContext context,
        Func<NoAuthHttpClientProvider> noAuthFactory, 
        Func<ProcessingContext, ProtocolAuthentication, BasicAuthHttpClientProvider> basicAuthFactory, 
        Func<ProcessingContext, ProtocolAuthentication, ScenarioAuthHttpClientProvider> scenarioAuthFactory)
    {
        _context = context;
        _noAuthFactory = noAuthFactory;
        _basicAuthFactory = basicAuthFactory;
        _scenarioAuthFactory = scenarioAuthFactory;
    }

    /// <summary>
    /// Builds a new provider on every call, so in-memory state such as a cached bearer lasts only
    /// as long as the returned instance. The no-auth provider is given no context, and any type
    /// other than the three listed throws.
    /// </summary>
    internal IHttpClientProvider GetProvider()
    {
        return _context.Template.Authentication.Type switch
        {
            AuthenticationType.No => _noAuthFactory(),
            AuthenticationType.Basic => _basicAuthFactory(_context, _context.Template.Authentication),
            AuthenticationType.Scenario => _scenarioAuthFactory(_context, _context.Template.Authentication),
            _ => throw new ArgumentException($"Unknown auth type: {_context.Template.Authentication.Type}")
        };
    }
}
