/*
 * Builds the mail sender from its Autofac modules and checks each mail server type end to end
 * against servers played inside the process. SMTP goes to SmtpSink, and the Graph and Gmail calls
 * go to HttpCapture. Parameters set through Set and objects added to _objects are removed in
 * Dispose, along with the last container from Build. Template tests store MAILTEMPLATE_ parameters
 * named with a per-test tag. They check how MailTemplateSender picks a language, fills
 * placeholders, escapes and sanitises HTML, and how GetAdminEmails gathers addresses.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Mail.Exceptions;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;
using MimeKit;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part021;

/// <summary>
/// The mail part joined as MailSenderService.Instance joins it (SollavexMailModule with the Graph
/// and Google modules over the configuration stand-in). Outside servers are played in the test:
/// an SMTP listener on 127.0.0.1, and HTTP handlers for the Graph and Gmail endpoints.
/// </summary>
public sealed class MailTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// This holds every parameter name written through Set, so Dispose can delete it whether the
    /// test passed or failed.
    /// </summary>
    private readonly List<string> _parameters = [];
    /// <summary>
    /// Objects created by a test; Dispose deletes them newest first, so an extension goes before
    /// the group it was made for.
    /// </summary>
    private readonly List<OMObject> _objects = [];
    /// <summary>
    /// A short unique tag is put into template names, subjects and addresses, so records from other
    /// tests or runs can be told apart.
    /// </summary>
    private readonly string _tag = "t021" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// This is the container of the last Build. Each Build replaces it, so a test that builds twice
    /// must dispose the first container itself.
    /// </summary>
    private IContainer _container;

    public void Dispose()
    {
        _container?.Dispose();
        foreach (var name in _parameters)
            _ps.DeleteParameter(name);
        // Enumerable.Reverse walks the list backwards as a sequence without changing the list.
        foreach (var o in Enumerable.Reverse(_objects))
            o.Delete();
    }

    private void Set(string name, string value)
    {
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private void UseSmtp(int port)
    {
        // The Custom type is used with the sink's host and port and TLS off, so the message goes
        // unencrypted to the local listener.
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.Custom);
        Set(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        Set(ParameterDefinitions.MailPort.Name, port.ToString());
        Set(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        Set(ParameterDefinitions.MailSrvTls.Name, "0");
    }

    private IMailSenderService Build(Action<ContainerBuilder> outside = null)
    {
        // HttpClient and Google API support are registered in a ServiceCollection and copied into
        // Autofac by Populate; then the Graph, mail and Google modules are added.
        var services = new ServiceCollection();
        services.AddHttpClient();
        services.AddGoogleAPISupport();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.Register<IPhoneSystem>(_ => PhoneSystem.Root);
        builder.RegisterModule<GraphAccessModule>();
        builder.RegisterModule<SollavexMailModule>();
        builder.RegisterModule<IntegrationGoogleModule>();
        // The test's own registrations come last. For a service resolved singly, Autofac uses the
        // last registration, so these replace what the modules registered.
        outside?.Invoke(builder);
        _container = builder.Build();
        return _container.Resolve<IMailSenderService>();
    }

    [Fact]
    public async Task Instance_sends_a_template_message_over_smtp_to_the_configured_host()
    {
        using var sink = new SmtpSink();
        UseSmtp(sink.Port);
        // The template is stored under the _DEFAULT name and loaded below by the bare tag, so
        // LoadMailTemplate adds the prefix and suffix itself.
        Set("MAILTEMPLATE_" + _tag + "_DEFAULT",
            "<mail><from_display_name>PBX of %%NAME%%</from_display_name><subject>Hello %%NAME%%</subject><body>Dear %%NAME%%, it works.</body></mail>");

        var template = _ps.LoadMailTemplate(_tag);
        // Every %%NAME%% becomes Ann; any other placeholder name maps to null.
        var message = MailTemplateSender.PrepareMessage(template, n => n == "%%NAME%%" ? "Ann" : null, "ann@test.local", out _);
        // This path uses the static Instance, not Build, and still reaches the sink through the
        // SMTP parameters set above.
        await MailSenderService.Instance.SendMailAsync(message);

        // Waits up to 30 seconds for the sink to hand over the raw message; WaitAsync throws
        // TimeoutException if nothing arrives.
        var raw = await sink.Received.WaitAsync(TimeSpan.FromSeconds(30));
        // Latin1 maps each char to one byte, turning the received text back into the bytes sent so
        // MimeKit can parse them.
        var received = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(raw)));
        Assert.Equal("Hello Ann", received.Subject);
        Assert.Equal("ann@test.local", Assert.Single(received.To.Mailboxes).Address);
        var from = Assert.Single(received.From.Mailboxes);
        Assert.Equal(("PBX of Ann", "pbx@test.local"), (from.Name, from.Address));
        Assert.Equal("Dear Ann, it works.", received.TextBody.Trim());
    }

    [Fact]
    public async Task Smtp_failure_is_reported_as_event_50026_and_rethrown()
    {
        // The port is free with no listener on it, so the connection is refused.
        var port = SmtpSink.FreePort();
        UseSmtp(port);
        var sender = Build();

        var ex = await Assert.ThrowsAsync<SendEmailException>(() => sender.SendMailAsync(
            new SollavexMessage { Subject = _tag, Recipient = "ann@test.local", Body = "x", GroupNumber = "GRP0001" }));

        // The exception carries a message key and the port, which is cast to ushort so the tuples
        // compare equal.
        Assert.Equal(("SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_REFUSED", (ushort)port), (ex.Message, ex.Port));
        // The event log entry is found by id 50026 with this test's tag as its first argument. It
        // is added to _objects so Dispose removes it.
        var entry = Assert.Single(_ps.GetAll<EventLogEntry>(), e => e.EventId == 50026 && e.Args[0] == _tag);
        _objects.Add(entry);
        // Args[1..] is a range holding the recipient and the reason after the subject.
        Assert.Equal(["ann@test.local", "Connection refused"], entry.Args[1..]);
        Assert.Equal(("System Manager", "GRP0001", PhoneSystem.LogEventEntryType.Error), (entry.Source, entry.GroupNumber, entry.Type));
    }

    [Fact]
    public async Task Ms365_type_sends_through_graph_as_the_configured_user()
    {
        // Every Graph call is answered with 202 Accepted and no body.
        var graph = new HttpCapture((_, _) => new HttpResponseMessage(HttpStatusCode.Accepted));
        // A GraphServiceClient over the capture handler, with anonymous authentication, takes the
        // place of the module's client.
        var sender = Build(b => b.RegisterInstance(new GraphServiceClient(new HttpClient(graph), new AnonymousAuthenticationProvider())));
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.MS365);
        var message = new SollavexMessage
        {
            Subject = _tag, Body = "<html>hi</html>", IsBodyHtml = true, Recipient = "a@test.local, b@test.local",
            Attachments = [new _BRIVOLIA.Mail.Attachment("data", "report.csv", "text/csv")]
        };

        // With no sending user set, the send fails before any request is made.
        await Assert.ThrowsAsync<Exception>(() => sender.SendMailAsync(message));
        Assert.Empty(graph.Requests);

        Set(ParameterDefinitions.MailSvUser.Name, "sender@test.local");
        await sender.SendMailAsync(message);

        var (request, body) = Assert.Single(graph.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        // The path is unescaped so that the check also holds if the '@' in the user address is
        // percent-encoded.
        Assert.EndsWith("/users/sender@test.local/sendMail", Uri.UnescapeDataString(request.RequestUri!.AbsolutePath));
        // The request body is the sendMail JSON, with the message fields under 'Message'.
        var sent = JsonNode.Parse(body)!["Message"]!;
        Assert.Equal(_tag, (string)sent["subject"]);
        Assert.Equal("html", ((string)sent["body"]!["contentType"])!.ToLowerInvariant());
        // The recipient string, with a comma and a space, becomes two separate recipients.
        Assert.Equal(["a@test.local", "b@test.local"], sent["toRecipients"]!.AsArray().Select(r => (string)r!["emailAddress"]!["address"]));
        var attachment = Assert.Single(sent["attachments"]!.AsArray())!;
        // Graph attachments carry contentBytes as Base64 of the raw bytes, and "data"u8 gives the
        // UTF-8 bytes to compare against.
        Assert.Equal(("report.csv", Convert.ToBase64String("data"u8.ToArray())), ((string)attachment["name"], (string)attachment["contentBytes"]));
    }

    private HttpCapture GoogleWorkspace(Func<int, HttpStatusCode> uploadStatus)
    {
        // A fresh 2048-bit RSA key is exported as PKCS#8 PEM into the service-account JSON, so the
        // Google library can sign its token request.
        using var rsa = RSA.Create(2048);
        Set("GOOGLE_SERVICEACCOUNT_KEY", new JsonObject
        {
            ["type"] = "service_account", ["project_id"] = "p", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "svc@p.test", ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token"
        }.ToJsonString());
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.GoogleWorkspace);
        Set(ParameterDefinitions.MailSvUser.Name, "sender@test.local");
        // Counts requests that hit neither /token nor the start path, i.e. the upload attempts;
        // each count is passed to uploadStatus.
        var uploads = 0;
        // Answers by path. /token returns a bearer token valid for 3600 seconds. The start path
        // returns a Location pointing at a session ending in the tag. Anything else gets
        // uploadStatus for the attempt number.
        return new HttpCapture((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/token" => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"access_token":"tok-021","token_type":"Bearer","expires_in":3600}""", Encoding.UTF8, "application/json")
            },
            "/upload/gmail/v1/users/me/messages/send" => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers = { Location = new Uri("https://gmail.googleapis.com/upload/session/" + _tag) }
            },
            _ => new HttpResponseMessage(uploadStatus(++uploads)) { Content = new StringContent("{}") }
        });
    }

    [Fact]
    public async Task GoogleWorkspace_type_uploads_the_raw_message_with_the_users_token()
    {
        var google = GoogleWorkspace(_ => HttpStatusCode.OK);
        // Google clients are built through this factory, whose handler is the capture, so the
        // token and upload calls stay in process.
        var sender = Build(b => b.RegisterInstance<Google.Apis.Http.IHttpClientFactory>(new GoogleHttpFactory(google)));

        await sender.SendMailAsync(new SollavexMessage { Subject = _tag, Body = "hello", Recipient = "ann@test.local" });

        var start = Assert.Single(google.Requests, r => r.Request.RequestUri!.AbsolutePath.StartsWith("/upload/gmail"));
        // The start request must ask for a resumable upload and carry the token from /token.
        Assert.Contains("uploadType=resumable", start.Request.RequestUri!.Query);
        Assert.Equal("Bearer tok-021", start.Request.Headers.Authorization?.ToString());
        var token = Assert.Single(google.Requests, r => r.Request.RequestUri!.AbsolutePath == "/token");
        // The token request body is a form with assertion=<JWT>. The JWT's middle part is
        // Base64url JSON, and its sub claim must be the configured sender, so the service account
        // acts for that user.
        Assert.Contains("\"sub\":\"sender@test.local\"", Encoding.UTF8.GetString(Base64Url(token.Body.Split("assertion=")[1].Split('.')[1])));
        // The PUT to the session URL carries the raw MIME message.
        var upload = Assert.Single(google.Requests, r => r.Request.Method == HttpMethod.Put);
        Assert.Equal("/upload/session/" + _tag, upload.Request.RequestUri!.AbsolutePath);
        var sent = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(upload.Body)));
        Assert.Equal((_tag, "sender@test.local", "ann@test.local"),
            (sent.Subject, sent.From.Mailboxes.Single().Address, sent.To.Mailboxes.Single().Address));
    }

    [Fact]
    public async Task GoogleWorkspace_restarts_a_lost_upload_session_at_most_three_times()
    {
        // Attempts 1 and 2 get 404 and the third gets 200, so exactly three PUTs are made and the
        // send succeeds.
        var google = GoogleWorkspace(n => n < 3 ? HttpStatusCode.NotFound : HttpStatusCode.OK);
        var sender = Build(b => b.RegisterInstance<Google.Apis.Http.IHttpClientFactory>(new GoogleHttpFactory(google)));
        await sender.SendMailAsync(new SollavexMessage { Subject = _tag, Body = "hello", Recipient = "ann@test.local" });
        Assert.Equal(3, google.Requests.Count(r => r.Request.Method == HttpMethod.Put));

        // With 410 Gone on every attempt, the sender stops after three PUTs and throws
        // HttpRequestException.
        google = GoogleWorkspace(_ => HttpStatusCode.Gone);
        // The first container is disposed before Build replaces _container, since Dispose only
        // disposes the last one.
        _container.Dispose();
        sender = Build(b => b.RegisterInstance<Google.Apis.Http.IHttpClientFactory>(new GoogleHttpFactory(google)));
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            sender.SendMailAsync(new SollavexMessage { Subject = _tag, Body = "hello", Recipient = "ann@test.local" }));
        Assert.Equal(3, google.Requests.Count(r => r.Request.Method == HttpMethod.Put));
    }

    /// <summary>
    /// Base64url uses '-' and '_' and drops padding, so the characters are mapped back and '=' is
    /// added up to a multiple of four. For example, length 10 gets (4 - 10 % 4) % 4 = 2 pad
    /// characters, and length 12 gets 0.
    /// </summary>
    private static byte[] Base64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    [Fact]
    public void Template_is_chosen_by_custom_then_language_of_dn_group_or_system()
    {
        // Default, German and French templates are stored; the subject shows which one was picked.
        Set("MAILTEMPLATE_" + _tag + "_DEFAULT", "<m><subject>en</subject></m>");
        Set("MAILTEMPLATE_" + _tag + "_DE_DEFAULT", "<m><subject>de</subject></m>");
        Set("MAILTEMPLATE_" + _tag + "_FR_DEFAULT", "<m><subject>fr</subject></m>");
        var tenant = _ps.GetTenant();
        var group = tenant.CreateGroup(_tag, [new RoleDescription { Name = "users", RightsData = "<role name=\"users\"/>" }]);
        group.Save();
        _objects.Add(group);
        var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("7021"));
        ext.Save();
        _objects.Add(ext);
        // Each call loads the template for the extension afresh, so changes saved between the
        // asserts are picked up.
        string Subject() => MailTemplateSender.GetSubject(ext.LoadMailTemplate(_ps, _tag), _ => null);

        Assert.Equal("en", Subject());
        // The system override applies while neither the group nor the extension has one.
        Set(ParameterDefinitions.SystemLanguageOverride.Name, "DE");
        Assert.Equal("de", Subject());
        group.SetProperty("LANGUAGE_OVERRIDE", "FR");
        group.Save();
        ext.Groups = [group];
        // The group is made the extension's primary group. The asserts then show the group's FR
        // winning over the system's DE, and the extension's own DE winning over the group's.
        ext.ResetPrimaryGroup(group);
        ext.Save();
        Assert.Equal("fr", Subject());
        ext.SetProperty("LANGUAGE_OVERRIDE", "DE");
        ext.Save();
        Assert.Equal("de", Subject());
        // A _CUSTOM template wins over every language choice.
        Set("MAILTEMPLATE_" + _tag + "_CUSTOM", "<m><subject>custom</subject></m>");
        Assert.Equal("custom", Subject());
        // A full parameter name given to LoadMailTemplate is used as it stands, so the DEFAULT
        // template still loads.
        Assert.Equal("en", MailTemplateSender.GetSubject(_ps.LoadMailTemplate("MAILTEMPLATE_" + _tag + "_DEFAULT"), _ => null));
        // No parameter exists for the missing name, so loading throws.
        Assert.Throws<Exception>(() => _ps.LoadMailTemplate(_tag + "_MISSING"));
    }

    [Fact]
    public void Marked_blocks_are_removed_everywhere_and_the_first_is_replaced()
    {
        // The text holds two complete [x]...[/x] blocks and a third opening with no closing
        // marker.
        const string text = "a[x]1[/x]b[x]2[/x]c[x]open";
        // Removal drops every complete block and leaves the unclosed one.
        Assert.Equal("abc[x]open", MailTemplateSender.RemoveMarkedBlock(text, "[x]", "[/x]"));
        // Replacement changes only the first block, passing its inner text to the callback.
        Assert.Equal("a<1>b[x]2[/x]c[x]open", MailTemplateSender.ReplaceMarkedBlock(text, "[x]", "[/x]", s => "<" + s + ">"));
        // When the start marker is absent, the text comes back unchanged.
        Assert.Equal(text, MailTemplateSender.ReplaceMarkedBlock(text, "[y]", "[/x]", s => s));
    }

    [Fact]
    public void Html_template_escapes_values_and_is_sanitised_while_plain_text_is_not()
    {
        var html = XDocument.Parse("""
            <mail><subject>To %%NAME%%</subject><body><![CDATA[<html><body><p onclick="go()">Hi %%NAME%%</p><script>alert(1)</script><a href="javascript:go()" title="t">v1.2</a></body></html>]]></body></mail>
            """);
        // Every placeholder becomes markup text; the out value is the body before sanitising.
        var message = MailTemplateSender.PrepareMessage(html, _ => "<b>Bob</b>", "bob@test.local", out var unsanitised);

        Assert.True(message.IsBodyHtml);
        // The subject takes the value without escaping.
        Assert.Equal("To <b>Bob</b>", message.Subject);
        Assert.Contains("Hi &lt;b&gt;Bob&lt;/b&gt;", unsanitised);
        // Sanitising drops the onclick handler, the script element and the javascript: link while
        // keeping title, and the dot in v1.2 is wrapped in a span.
        Assert.Equal("<html><body><p>Hi &lt;b&gt;Bob&lt;/b&gt;</p><a title=\"t\">v1<span>.</span>2</a></body></html>", message.Body);

        var plain = XDocument.Parse("<mail><body>Hi %%NAME%%.</body></mail>");
        message = MailTemplateSender.PrepareMessage(plain, _ => "<b>Bob</b>", "bob@test.local", out _);
        Assert.False(message.IsBodyHtml);
        // A body without HTML keeps the value as given, with no escaping.
        Assert.Equal("Hi <b>Bob</b>.", message.Body);
    }

    [Fact]
    public void Stylesheet_in_an_html_body_is_kept_as_written()
    {
        const string html = "<html><body><style>p.note{margin:0.5em}</style></body></html>";
        // The dot in 0.5em is not wrapped in a span as text dots are, because style content is
        // left as written.
        Assert.Equal(html, MailTemplateSender.EscapeHtmlTemplateBody(html));
    }

    [Fact]
    public void Admin_emails_are_admins_owners_when_asked_and_the_extra_addresses()
    {
        var tenant = _ps.GetTenant();
        var group = tenant.CreateGroup(_tag, [
            new RoleDescription { Name = "system_admins", RightsData = "<role name=\"system_admins\"/>" },
            new RoleDescription { Name = "system_owners", RightsData = "<role name=\"system_owners\"/>" },
            new RoleDescription { Name = "users", RightsData = "<role name=\"users\"/>" }]);
        group.Save();
        _objects.Add(group);
        foreach (var role in new[] { "system_admins", "system_owners", "users" })
        {
            var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("7021"));
            // Each extension gets an address naming its role and the tag, and one group membership
            // in that role.
            ext.EmailAddress = $"{role}-{_tag}@test.local";
            ext.GroupMembership = [group.CreateGroupMember(ext, $"<role name=\"{role}\"/>")];
            ext.Save();
            _objects.Add(ext);
        }
        // The extra list has a leading space, an empty entry and an address already held by an
        // admin. The asserts expect it trimmed, the empty entry dropped and the shared address
        // listed once.
        Set("PBXERRORMAIL", $" extra-{_tag}@test.local, ,system_admins-{_tag}@test.local");

        // Only addresses with this run's tag are kept, then sorted, so other admins in the store
        // don't affect the comparison.
        var emails = _ps.GetAdminEmails().Split(',').Where(e => e.Contains(_tag)).Order().ToArray();
        Assert.Equal([$"extra-{_tag}@test.local", $"system_admins-{_tag}@test.local"], emails);

        // With NOTIFY_SYSTEM_OWNERS set, owners join the list; members in the users role are never
        // included.
        Set("NOTIFY_SYSTEM_OWNERS", "1");
        emails = _ps.GetAdminEmails().Split(',').Where(e => e.Contains(_tag)).Order().ToArray();
        Assert.Equal([$"extra-{_tag}@test.local", $"system_admins-{_tag}@test.local", $"system_owners-{_tag}@test.local"], emails);
    }
}

/// <summary>Plays an outside HTTP server: records each request with its body and answers it.</summary>
internal sealed class HttpCapture(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Requests may arrive concurrently, so additions take a lock on this list.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded with an empty body.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
            Requests.Add((request, body));
        return respond(request, body);
    }
}

/// <summary>Google API clients whose requests go to <see cref="HttpCapture"/>.</summary>
internal sealed class GoogleHttpFactory(HttpMessageHandler handler) : Google.Apis.Http.HttpClientFactory
{
    /// <summary>
    /// Every client the factory builds gets the same handler, so all Google calls land in one
    /// capture.
    /// </summary>
    protected override HttpMessageHandler CreateHandler(Google.Apis.Http.CreateHttpClientArgs args) => handler;
}
