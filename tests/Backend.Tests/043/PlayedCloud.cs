/*
 * Plays the sign-in service and Microsoft Graph as one HttpMessageHandler that the host's HTTP
 * client factory uses. SendAsync records each request and dispatches it by host. Graph paths are
 * matched in Answer against the Users, Events and Subscriptions collections the test fills in.
 * POST, PATCH and DELETE on subscriptions change the Subscriptions dictionary, so a test sees
 * which subscriptions a run kept. Recording and answering both happen under the lock on Requests,
 * so concurrent requests from the host are handled one at a time.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend.Tests.Part043;

/// <summary>
/// The outside servers as the HTTP client factory reaches them: the sign-in service (instance
/// discovery, and the token endpoint, answered with a token unless told to refuse) and Graph (users, calendar views,
/// contacts, subscriptions, presence), answered from the directory the test lays out. Every
/// request is recorded.
/// </summary>
public sealed class PlayedCloud : HttpMessageHandler
{
    /// <summary>
    /// Also the lock object under which every request is recorded and answered.
    /// </summary>
    public readonly List<(HttpMethod Method, Uri Uri, string Body)> Requests = [];
    public readonly List<JsonObject> Users = [];
    /// <summary>
    /// Keyed by UPN without regard to case, so a calendarView path in any letter case finds the
    /// list.
    /// </summary>
    public readonly Dictionary<string, List<JsonObject>> Events = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Subscriptions = [];
    public bool RefuseSignIn;
    /// <summary>Answers a token request by its body (null: an application token).</summary>
    public Func<string, HttpResponseMessage> TokenAnswer;
    /// <summary>
    /// When set, every subscription POST fails with this status.
    /// </summary>
    public HttpStatusCode? SubscriptionRefusal;
    /// <summary>Answers requests the directory does not cover (null: 404).</summary>
    public Func<HttpRequestMessage, string, HttpResponseMessage> Other;
    /// <summary>
    /// Incremented with Interlocked to give "sub-1", "sub-2" and so on.
    /// </summary>
    int nextId;

    public (HttpMethod Method, Uri Uri, string Body)[] Sent
    {
        // A copy taken under the lock, so callers can enumerate it while requests keep arriving.
        get { lock (Requests) return Requests.ToArray(); }
    }

    /// <summary>
    /// Only Graph requests, with path and query unescaped, so tests can compare readable strings.
    /// </summary>
    public IEnumerable<(HttpMethod Method, string Path, string Body)> Graph =>
        Sent.Where(r => r.Uri.Host == "graph.microsoft.com").Select(r => (r.Method, Uri.UnescapeDataString(r.Uri.PathAndQuery), r.Body));

    /// <summary>
    /// Mail defaults to the UPN. With exchange true the user has one enabled "exchange" plan with a
    /// random id; with false the plan list is empty.
    /// </summary>
    public static JsonObject User(string id, string upn, string given, string surname, string mail = null, bool exchange = true, string type = "Member") => new()
    {
        ["id"] = id, ["userPrincipalName"] = upn, ["givenName"] = given, ["surname"] = surname, ["mail"] = mail ?? upn,
        ["accountEnabled"] = true, ["userType"] = type, ["businessPhones"] = new JsonArray(),
        ["assignedPlans"] = exchange
            ? new JsonArray(new JsonObject { ["service"] = "exchange", ["capabilityStatus"] = "Enabled", ["servicePlanId"] = Guid.NewGuid().ToString() })
            : new JsonArray(),
    };

    /// <summary>
    /// A null body gives empty content.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode code, JsonNode body) =>
        new(code) { Content = new StringContent(body?.ToJsonString() ?? "", Encoding.UTF8, "application/json") };

    static HttpResponseMessage Error(HttpStatusCode code, string error) =>
        Json(code, new JsonObject { ["error"] = new JsonObject { ["code"] = error, ["message"] = error } });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the lock, because an await cannot sit inside a lock block.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
        {
            Requests.Add((request.Method, request.RequestUri!, body));
            // The token endpoint answers 400 invalid_client while RefuseSignIn is set, else the
            // TokenAnswer result, else a one-hour bearer token. Instance discovery gets fixed
            // metadata, Graph goes to Answer, and any other request goes to Other or gets a 404.
            return request.RequestUri!.Host switch
            {
                "login.microsoftonline.com" when request.RequestUri.AbsolutePath.EndsWith("/token") => RefuseSignIn
                    ? Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "unknown application" })
                    : TokenAnswer?.Invoke(body) ?? Json(HttpStatusCode.OK, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = "played-token" }),
                "login.microsoftonline.com" when request.RequestUri.AbsolutePath == "/common/discovery/instance" => Json(HttpStatusCode.OK, new JsonObject
                {
                    ["tenant_discovery_endpoint"] = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JsonArray(new JsonObject
                    {
                        ["preferred_network"] = "login.microsoftonline.com", ["preferred_cache"] = "login.windows.net",
                        ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
                    }),
                }),
                "graph.microsoft.com" => Answer(request, body),
                _ => Other?.Invoke(request, body) ?? Error(HttpStatusCode.NotFound, "NotFound"),
            };
        }
    }

    /// <summary>
    /// Matches either id or UPN without regard to case, so /users/{id} and /users/{upn} both
    /// resolve.
    /// </summary>
    JsonObject FindUser(string key) => Users.FirstOrDefault(u =>
        string.Equals((string)u["id"], key, StringComparison.OrdinalIgnoreCase) || string.Equals((string)u["userPrincipalName"], key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Items are deep-cloned because a JsonNode can have only one parent, and the stored objects
    /// must stay usable for later pages and edits.
    /// </summary>
    static JsonObject Page(IEnumerable<JsonObject> items) => new() { ["value"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) };

    HttpResponseMessage Answer(HttpRequestMessage request, string body)
    {
        // Skip(1) drops the version segment; for example "/v1.0/users/a%40b/calendarView" becomes
        // ["users", "a@b", "calendarView"].
        var segments = request.RequestUri!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(Uri.UnescapeDataString).ToArray();
        var query = Uri.UnescapeDataString(request.RequestUri.Query);
        var method = request.Method.Method;
        switch (segments)
        {
            case ["users"] when method == "GET":
                // The filter depends only on whether the unescaped query contains 'Guest' or
                // 'Member' in quotes; without either, every user is listed.
                var type = query.Contains("'Guest'") ? "Guest" : query.Contains("'Member'") ? "Member" : null;
                return Json(HttpStatusCode.OK, Page(Users.Where(u => type == null || (string)u["userType"] == type)));
            case ["users", var key] when method == "GET":
                return FindUser(key) is { } user ? Json(HttpStatusCode.OK, user.DeepClone()) : Error(HttpStatusCode.NotFound, "Request_ResourceNotFound");
            case ["users", var key, "calendarView"] when method == "GET":
                return Json(HttpStatusCode.OK, Page(Events.TryGetValue(key, out var events) ? events : []));
            case ["users", _, "contacts"] when method == "GET":
                return Json(HttpStatusCode.OK, Page([]));
            case ["users", _, "presence", _] when method == "POST":
                return new HttpResponseMessage(HttpStatusCode.OK);
            case ["subscriptions"] when method == "GET":
                return Json(HttpStatusCode.OK, Page(Subscriptions.Values));
            case ["subscriptions"] when method == "POST":
                // A refusal is returned before the body is parsed, so nothing is stored.
                if (SubscriptionRefusal is { } refusal)
                    return Error(refusal, "ValidationError");
                // The created subscription echoes the posted body with a new id and is answered
                // with 201.
                var created = JsonNode.Parse(body)!.AsObject();
                created["id"] = "sub-" + Interlocked.Increment(ref nextId);
                Subscriptions[(string)created["id"]] = created;
                return Json(HttpStatusCode.Created, created.DeepClone());
            case ["subscriptions", var id] when method == "DELETE":
                return Subscriptions.Remove(id) ? new HttpResponseMessage(HttpStatusCode.NoContent) : Error(HttpStatusCode.NotFound, "ResourceNotFound");
            case ["subscriptions", var id] when method == "PATCH":
                if (!Subscriptions.TryGetValue(id, out var sub))
                    return Error(HttpStatusCode.NotFound, "ResourceNotFound");
                // Each posted property replaces the stored one; for example, a new
                // expirationDateTime overwrites the old value.
                foreach (var (name, value) in JsonNode.Parse(body)!.AsObject())
                    sub[name] = value?.DeepClone();
                return Json(HttpStatusCode.OK, sub.DeepClone());
        }
        // Graph requests that match no case fall through to Other or get a 404.
        return Other?.Invoke(request, body) ?? Error(HttpStatusCode.NotFound, "NotFound");
    }

    /// <summary>The factory's handler rotation disposes handlers; this one lives for the whole test.</summary>
    protected override void Dispose(bool disposing) { }
}
