/*
 * Gets tokens by running a named authentication scenario, caches them in memory and in the
 * context's options storage, and puts them on each new HttpClient. Create takes a lock and calls
 * PerformScenarioIfNeeded, which first adopts a newer expiry found in storage and restores tokens
 * through LoadAuthData. The scenario runs only once that expiry has passed, and StoreAuthData
 * saves the results so other instances sharing the storage can reuse them.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Integration.Crm.Engine;

internal class ScenarioAuthHttpClientProvider : IHttpClientProvider, IDisposable
{
    private ProtocolAuthentication _authentication;
    private ILoggerFactory _loggerFactory;
    private Func<NoAuthHttpClientProvider> _noAuthFactory;
    private IHttpClientFactory _httpClientFactory;
    private ISQLClientFactory _sqlClientFactory;
    private INoSQLClientFactory _noSqlClientFactory;

    private readonly ILogger<ScenarioAuthHttpClientProvider> logger;
    /// <summary>
    /// Lets one caller at a time into the check-and-refresh step, so concurrent Create calls don't
    /// each run the login scenario.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1);

    private string? _bearer;
    private DateTime _bearerExpirationUtc;
    private string? _headerName;
    private string? _headerValue;
    
    public ScenarioAuthHttpClientProvider(ProcessingContext context, ProtocolAuthentication authentication, ILoggerFactory loggerFactory,
        Func<NoAuthHttpClientProvider> noAuthFactory, IHttpClientFactory httpClientFactory, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory)
    {
        Context = context;
        _authentication = authentication;
        _loggerFactory = loggerFactory;
        _noAuthFactory = noAuthFactory;
        _httpClientFactory = httpClientFactory;
        _sqlClientFactory = sqlClientFactory;
        _noSqlClientFactory = noSqlClientFactory;
        logger = loggerFactory.CreateLogger<ScenarioAuthHttpClientProvider>();
    }

    public ProcessingContext? Context { get; set; }

    private async Task PerformScenarioIfNeeded(CancellationToken token)
    {
        
        if (Context == null)
        {
            throw new ArgumentException("Context expected here");
        }

        var storedExpiration = Context.OptionsStorage.GetValue("_bearerExpirationUtc", null);
        if (string.IsNullOrEmpty(storedExpiration))
        {
            _bearerExpirationUtc = DateTime.MinValue;
        }
        // The expiry is stored in round-trip "O" form, so parsing with RoundtripKind restores the
        // exact UTC ticks and the inequality below fires only when storage really changed; missing
        // or unparsable text becomes MinValue.
        var storedExpirationUtc = DateTime.TryParse(storedExpiration, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTime.MinValue;

        // Adopts the stored expiry when nothing is cached or storage differs, as after another
        // instance refreshed; nothing is loaded when storage has no expiry.
        if (_bearerExpirationUtc == DateTime.MinValue || _bearerExpirationUtc != storedExpirationUtc)
        {
            if (storedExpirationUtc != DateTime.MinValue)
            {
                logger.LogDebug("CRM: Reading tokens");
                _bearerExpirationUtc = storedExpirationUtc;
                LoadAuthData(Context);
            }
        }
     
        // This is also true when the adopted expiry has already passed or LoadAuthData reset it to
        // MinValue.
        if (_bearerExpirationUtc <= DateTime.UtcNow)
        {
            if (_authentication.Values.Length != 1)
            {
                throw new ArgumentException("Scenario authentication uses only one value");
            }

            var scenarioName = _authentication.Values.First();
            logger.LogDebug("CRM: Executing scenario '{Name}' for authentication.", scenarioName);

            // The scenario's own requests go through a fresh no-auth provider, so they carry no
            // bearer and don't wait on this provider's lock.
            var scenarioProcessor = new AuthScenarioProcessor(
                Context,
                _loggerFactory.CreateLogger<AuthScenarioProcessor>(),
                _noAuthFactory(),
                _sqlClientFactory,
                _noSqlClientFactory);

            // Single throws when no scenario has that Id, or when more than one does.
            var scenario = Context.Template.Scenarios.Single(s => s.Id == scenarioName);
            await scenarioProcessor.Execute(scenario, [], token);

            // Zero is the default when the scenario sets no expiration output and means one hour;
            // a value of 300 gives five minutes.
            var ttl = scenarioProcessor.BearerExpiration == 0
                ? TimeSpan.FromHours(1)
                : TimeSpan.FromSeconds(scenarioProcessor.BearerExpiration);

            logger.LogInformation("CRM: New Access Token is valid for {Ttl}", ttl);

            _bearerExpirationUtc = DateTime.UtcNow.Add(ttl);
            _bearer = scenarioProcessor.Bearer;
            _headerName = scenarioProcessor.HeaderName;
            _headerValue = scenarioProcessor.HeaderValue;

            StoreAuthData(Context, scenarioProcessor.RefreshToken);
        }
        else
        {
            logger.LogDebug("CRM: All tokens are up to date");
        }
        
    }

    /// <summary>
    /// Nulls are saved as empty strings, which Create also treats as absent. The template must hold
    /// an OAuth parameter or First throws. That parameter's variable is kept out of AuthValues and
    /// is stored only when the new refresh token is non-empty, so an empty result keeps the old
    /// one.
    /// </summary>
    private void StoreAuthData(ProcessingContext context, string? refreshToken)
    {
        var storage = context.OptionsStorage;
        storage.SetValue("_bearerExpirationUtc", _bearerExpirationUtc.ToString("O"));
        storage.SetValue("_bearer", _bearer ?? "");
        storage.SetValue("_headerName", _headerName ?? "");
        storage.SetValue("_headerValue", _headerValue ?? "");

        var refreshTokenParameter = context.Template.Parameters.First(p => p.Type == ParameterType.OAuth);
        
        var json = JsonConvert.SerializeObject(context.AuthVariablesProvider.Variables
                                                   .Where(x => x.Key!=refreshTokenParameter.Name)
                                                   .ToList());
        storage.SetValue("AuthValues", json);

        if (!string.IsNullOrEmpty(refreshToken))
        {
            storage.SetValue(refreshTokenParameter.Name, refreshToken);
        }

        logger.LogDebug("CRM: Saving tokens");
        storage.Save();
    }

    /// <summary>
    /// Restores the cached tokens. When the adopted expiry lies in the future it also restores the
    /// refresh token and the saved auth variables; if either is missing, or AuthValues isn't a JSON
    /// array, the expiry resets to MinValue so the scenario runs again.
    /// </summary>
    private void LoadAuthData(ProcessingContext context)
    {
        var storage = context.OptionsStorage;
        _bearer = storage.GetValue("_bearer", null);
        _headerName = storage.GetValue("_headerName", null);
        _headerValue = storage.GetValue("_headerValue", null);

        if (_bearerExpirationUtc > DateTime.UtcNow)
        {
            var refreshTokenParameter = context.Template.Parameters.First(p => p.Type == ParameterType.OAuth);
            var refreshToken = storage.GetValue(refreshTokenParameter.Name, null);
            
            if (refreshToken != null)
            {
                context.AuthVariablesProvider.AddVariable(refreshTokenParameter.Name, refreshToken);
                
                var json = storage.GetValue("AuthValues", null);
                if (json != null && JsonConvert.DeserializeObject(json) is Newtonsoft.Json.Linq.JArray array)
                {
                    // Each element must be an object with Key and Value, the shape StoreAuthData
                    // wrote; an element without Key throws.
                    foreach (var item in array.Cast<Newtonsoft.Json.Linq.JObject>())
                    {
                        // Safely cast item["Value"] to string. If item["Value"] is null, use empty string.
                        context.AuthVariablesProvider.AddVariable(
                            item["Key"]!.ToString(),
                            item["Value"]?.ToString() ?? ""
                        );
                    }
                    return;
                }
            }
            _bearerExpirationUtc = DateTime.MinValue;
        }
    }
    
    /// <summary>
    /// The lock covers only the token check and refresh and copying the cached fields; headers are
    /// applied afterwards from those copies.
    /// </summary>
    public async Task<HttpClient> Create(CancellationToken token)
    {
        string? bearer = null;
        string? headerName = null;
        string? headerValue = null;
        await _semaphoreSlim.WaitAsync(token);
        try
        {
            await PerformScenarioIfNeeded(token);
            bearer = _bearer;
            headerName = _headerName;
            headerValue = _headerValue;
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        var httpClient = _httpClientFactory.CreateClient();

        if (!string.IsNullOrEmpty(bearer))
        {
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearer);
        }

        if (!string.IsNullOrEmpty(headerName))
        {
            httpClient.DefaultRequestHeaders.Add(headerName, headerValue);
        }

        httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        return httpClient;
    }

    public void Dispose() => _semaphoreSlim.Dispose();
}
