/*
 * Runs a minimal ASP.NET Core host on a loopback port picked by the OS and sends every request to
 * Serve. Serve records the request, answers /token, enforces RequiredAuthorization, then
 * dispatches on method and path to contact lookup, contact creation, call and chat reports or a
 * raw echo, and answers 404 for anything else. Contacts sit in a locked list that AddContact
 * fills, both from tests and from posted bodies. StartAsync must finish before Url is read or any
 * request is sent.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Backend.Tests.Part066;

/// <summary>
/// Plays a CRM web service on 127.0.0.1: keeps the contacts it is sent and answers lookups from
/// them (by phone, e-mail, text, page), keeps call and chat reports, hands out a token for scenario
/// authentication, and answers 429 while TooManyRequests says so. Every request is recorded.
/// </summary>
internal sealed class CrmService : IAsyncDisposable
{
    /// <summary>
    /// Authorization is the raw header text, empty when the header is absent; Query keeps its
    /// leading question mark, or is empty when there is no query.
    /// </summary>
    public sealed record Request(string Method, string Path, string Query, string Authorization, string Body);

    /// <summary>
    /// A concurrent queue because Kestrel may run Serve for several requests at once; Received
    /// copies it out in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<Request> _received = new();
    private readonly List<JObject> _contacts = new();
    private WebApplication _app;
    private int _nextId = 1;

    public string Url { get; private set; }
    public IReadOnlyList<Request> Received => _received.ToArray();
    /// <summary>
    /// Exact path match, e.g. To("/calls") gives every recorded report post, including those
    /// answered with 429 or 401.
    /// </summary>
    public IReadOnlyList<Request> To(string path) => Received.Where(r => r.Path == path).ToArray();
    public List<JObject> Reports { get; } = new();
    /// <summary>
    /// Counts /token requests; the nth one hands out "token-n" and "refresh-n".
    /// </summary>
    public int TokensIssued { get; private set; }
    /// <summary>Required Authorization header; null accepts any.</summary>
    public string RequiredAuthorization { get; set; }
    /// <summary>Report requests left to answer with 429, and the Retry-After sent with them (null: none).</summary>
    public int TooManyRequests { get; set; }
    public string RetryAfter { get; set; }

    /// <summary>
    /// Serves test setup and POST /contacts alike; the returned JObject is the stored instance, so
    /// later edits to it show up in lookups.
    /// </summary>
    public JObject AddContact(string first, string last, string phone, string email, string company = "")
    {
        var contact = new JObject { ["id"] = (_nextId++).ToString(), ["first"] = first, ["last"] = last, ["phone"] = phone, ["email"] = email, ["company"] = company };
        lock (_contacts) _contacts.Add(contact);
        return contact;
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        _app = builder.Build();
        _app.Run(Serve);
        await _app.StartAsync();
        var server = (IServer)_app.Services.GetService(typeof(IServer));
        Url = new Uri(server.Features.Get<IServerAddressesFeature>().Addresses.Single()).GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Keeps ASCII digits only: "+44 (20) 7946-0000" gives "442079460000".
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    private async Task Serve(HttpContext context)
    {
        var request = context.Request;
        // Read before any routing, so requests later refused with 401 or 404 are still recorded
        // with their body.
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        _received.Enqueue(new Request(request.Method, request.Path, request.QueryString.Value ?? "", request.Headers.Authorization.ToString(), body));

        // Answered before the authorization check, so a token can be fetched while
        // RequiredAuthorization is set.
        if (request.Path == "/token")
        {
            TokensIssued++;
            await Json(context, new JObject { ["access_token"] = "token-" + TokensIssued, ["expires_in"] = "3600", ["refresh_token"] = "refresh-" + TokensIssued });
            return;
        }
        // Compares the whole header text character for character, e.g. "Bearer token-1"; every
        // route but /token is held to it.
        if (RequiredAuthorization != null && request.Headers.Authorization.ToString() != RequiredAuthorization)
        {
            context.Response.StatusCode = 401;
            return;
        }
        JObject[] contacts;
        lock (_contacts) contacts = _contacts.ToArray();
        switch (request.Method, request.Path.Value)
        {
            case ("GET", "/contacts"):
                var query = request.Query;
                IEnumerable<JObject> found = contacts;
                if (query.ContainsKey("phone"))
                {
                    var tail = Digits(query["phone"]);
                    // Only the last nine digits count: "+44 7700 900123" gives "700900123", which
                    // a stored "07700900123" ends with; shorter input is compared whole, and an
                    // empty phone matches every contact.
                    tail = tail.Length > 9 ? tail[^9..] : tail;
                    found = found.Where(c => Digits((string)c["phone"]).EndsWith(tail, StringComparison.Ordinal));
                }
                if (query.ContainsKey("email"))
                    found = found.Where(c => string.Equals((string)c["email"], query["email"], StringComparison.OrdinalIgnoreCase));
                if (query.ContainsKey("q"))
                    found = found.Where(c => ((string)c["first"] + " " + (string)c["last"]).Contains(query["q"], StringComparison.OrdinalIgnoreCase));
                if (query.ContainsKey("page"))
                {
                    // Page is zero-based and needs size beside it: page=1&size=2 skips two
                    // contacts and takes the next two in insertion order, after any other filters.
                    var size = int.Parse(query["size"]);
                    found = found.Skip(int.Parse(query["page"]) * size).Take(size);
                }
                var list = found.ToList();
                // a service that lists a contact once per matching field: the same contact twice
                if (query.ContainsKey("phone") && list.Count > 0)
                    list.Add(list[0]);
                await Json(context, new JArray(list));
                return;
            case ("POST", "/contacts"):
                var posted = JObject.Parse(body);
                // Reads the phone from the first entry of the posted phones array, or "" when
                // there is none; a posted company is not read.
                var created = AddContact((string)posted["first"], (string)posted["last"], (string)posted["phones"]?[0]?["number"] ?? "", (string)posted["email"]);
                await Json(context, new JArray(created));
                return;
            case ("POST", "/calls"):
            case ("POST", "/chats"):
                // Both routes share one countdown: with 2, the next two report posts get 429 and
                // the third is stored.
                if (TooManyRequests > 0)
                {
                    TooManyRequests--;
                    context.Response.StatusCode = 429;
                    if (RetryAfter != null)
                        context.Response.Headers.RetryAfter = RetryAfter;
                    return;
                }
                lock (Reports) Reports.Add(JObject.Parse(body));
                await Json(context, new JObject { ["ok"] = true });
                return;
            case ("GET", "/lookup"):
                // Echoes the query string as plain text, e.g. "raw:?number=...".
                await context.Response.WriteAsync("raw:" + request.QueryString.Value);
                return;
        }
        context.Response.StatusCode = 404;
    }

    private static Task Json(HttpContext context, JToken value)
    {
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(value.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}
