using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend.Tests.Part023;

/// <summary>
/// Plays Google's sign-in and APIs behind the Google HTTP client factory: the service account's
/// token address answers tokens, and each API request is answered by the route the test sets for
/// "METHOD path" (no route: 404). Every request is recorded with its body.
/// </summary>
internal sealed class PlayedGoogle : HttpMessageHandler
{
    public const string TokenUri = "https://oauth2.played.test/token";

    /// <summary>The played Google of a run, which the console's Google clients meet through <see cref="Router"/>.</summary>
    public static readonly PlayedGoogle Shared = new();

    private readonly Dictionary<string, Func<HttpRequestMessage, string, object>> _routes = new();

    /// <summary>The requests received, with their bodies (gzip undone).</summary>
    public List<(HttpRequestMessage Request, string Body)> All { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = "";
        if (request.Content != null)
        {
            var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            if (request.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                using var unzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
                using var text = new MemoryStream();
                await unzip.CopyToAsync(text, cancellationToken);
                bytes = text.ToArray();
            }
            body = Encoding.UTF8.GetString(bytes);
        }
        lock (All)
            All.Add((request, body));
        return Respond(request, body);
    }

    public void Route(string methodAndPath, Func<HttpRequestMessage, string, object> answer)
    {
        lock (_routes)
            _routes[methodAndPath] = answer;
    }

    public void Route(string methodAndPath, object answer) => Route(methodAndPath, (_, _) => answer);

    public List<(HttpRequestMessage Request, string Body)> Requests(string methodAndPath)
    {
        lock (All)
            return All.Where(r => Key(r.Request) == methodAndPath).ToList();
    }

    public void Clear()
    {
        lock (All)
            All.Clear();
        lock (_routes)
            _routes.Clear();
    }

    private static string Key(HttpRequestMessage request) => request.Method.Method + " " + Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);

    private HttpResponseMessage Respond(HttpRequestMessage request, string body)
    {
        if (request.RequestUri!.ToString() == TokenUri)
            return Json(new { access_token = "played-token", token_type = "Bearer", expires_in = 3600 });
        if (request.Headers.Authorization?.Parameter != "played-token")
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        Func<HttpRequestMessage, string, object> route;
        lock (_routes)
            _routes.TryGetValue(Key(request), out route);
        if (route == null)
            return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("""{"error":{"code":404,"message":"not played"}}""") };
        var answer = route(request, body);
        return answer as HttpResponseMessage ?? Json(answer);
    }

    /// <summary>
    /// In the Google clients' handler chain: a token request to the played sign-in, and a request
    /// that it signed, go to the played Google; any other request goes on as it would.
    /// </summary>
    public sealed class Router : DelegatingHandler
    {
        private readonly HttpMessageInvoker _played = new(Shared, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.ToString() == TokenUri || request.Headers.Authorization?.Parameter == "played-token"
                ? _played.SendAsync(request, cancellationToken)
                : base.SendAsync(request, cancellationToken);
    }

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };

    public static string ServiceAccountKey(string email = "sync@project-1.example")
    {
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "project-1",
            ["private_key_id"] = "key-1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = email,
            ["client_id"] = "1",
            ["token_uri"] = TokenUri,
        });
    }

    public static JsonNode Query(HttpRequestMessage request)
    {
        var result = new JsonObject();
        foreach (var pair in request.RequestUri!.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return result;
    }
}
