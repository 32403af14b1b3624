/*
 * Exercises the CRM engine's jobs over HTTP against a test CRM service, started for each test and
 * seeded with three contacts. Each test gets a processor from the host's container for a template
 * from CrmTemplates, with MemoryOptions pointing at the service. It runs one job and checks the
 * result together with the requests, bodies and reports the service recorded. RecordingDebugger
 * turns the engine's debugger callbacks into lists that tests compare in order.
 */
using System.Net.Sockets;
using System.Text;
using Integration.Crm.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Part066;

/// <summary>The engine's jobs through processors built by the host's container, against the test CRM service.</summary>
public class CrmEngineTests : IAsyncLifetime
{
    private readonly CrmService _crm = new();
    /// <summary>
    /// Set in InitializeAsync because the service's URL is known only after it has started.
    /// </summary>
    private MemoryOptions _options;

    public async Task InitializeAsync()
    {
        await _crm.StartAsync();
        _options = new MemoryOptions(_crm.Url);
        // Going by the assertions, contacts get ids 1 to 3 in this order, which is where
        // 1|Contacts and the later created id 4 come from.
        _crm.AddContact("Ann", "Lee", "+44 20 7946 0001", "ann@example.com", "Lee Ltd");
        _crm.AddContact("Bob", "Roe", "+44 20 7946 0002", "bob@example.com");
        _crm.AddContact("Anna", "Bell", "+1 555 010 0003", "anna@example.com");
    }

    public async Task DisposeAsync() => await _crm.DisposeAsync();

    private ICrmProcessor Processor(string authentication = """<Authentication Type="No" />""", string extraScenarios = "")
        => CrmEngineHost.Processor(CrmTemplates.Template(authentication, extraScenarios), _options);

    internal static int ClosedPort()
    {
        // Port 0 lets the operating system pick a free port. Once the listener is stopped nothing
        // listens there, so connecting to it is refused at once.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Job: template read and written as XML (root Crm), read back the same.
    [Fact]
    public void TemplateXml_RoundTrip()
    {
        var template = CrmTemplates.Template(CrmTemplates.BasicAuthentication);
        using var stream = new MemoryStream();
        CrmTemplateFuncs.Write(stream, template);
        var written = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Contains("<Crm ", written);
        // Rewound so Read parses from the start of what Write produced.
        stream.Position = 0;
        var back = CrmTemplateFuncs.Read(stream);

        Assert.Equal("TestCrm", back.Name);
        Assert.Equal(AuthenticationType.Basic, back.Authentication.Type);
        // Scenario ids must come back in the same order. The typed detail must also survive the
        // trip: an Integer value type, a two-item array and the OAuth parameter type.
        Assert.Equal(template.Scenarios.Select(s => s.Id), back.Scenarios.Select(s => s.Id));
        var create = back.Scenarios.Single(s => s.Id == "CreateContactRecordFromClient").Request.PostValues;
        Assert.Equal(Integration.Crm.Engine.ValueType.Integer, create.Values.Single(v => v.Key == "priority").ValueType);
        Assert.Equal(2, create.Arrays.Single().Items.Length);
        Assert.Equal(ParameterType.OAuth, back.Parameters.Single(p => p.Name == "RefreshToken").Type);
        Assert.Throws<InvalidOperationException>(() => CrmTemplates.Read("<NotCrm />"));
    }

    // Job: caller lookup by number: the template's request, tail matching of the numbers, one result a contact.
    [Fact]
    public async Task GetContactInfo_FindsCallerByNumber_OnceAContact()
    {
        // The number is sent with spaces removed, 02079460001, yet the contact stored as +44 20
        // 7946 0001 is found; this is the tail matching. The raw data pairs the contact id with
        // its entity, 1|Contacts.
        var found = (await Processor().GetContactInfo("020 7946 0001", InteractionTypes.InboundCall)).ToArray();

        var contact = Assert.Single(found);
        Assert.Equal(("Ann", "Lee", "ann@example.com", "1|Contacts"), (contact.FirstName, contact.LastName, contact.Email, contact.ContactRawData));
        Assert.Equal(_crm.Url + "/contacts/1", contact.ContactUrl);
        var request = Assert.Single(_crm.To("/contacts"));
        Assert.Equal("?phone=02079460001&direction=Inbound&interaction=InboundCall", request.Query);
    }

    // Job: lookup by e-mail (LookupByEmail scenarios), matched ignoring case.
    [Fact]
    public async Task GetContactInfoByEmail_FindsContact()
    {
        var contact = Assert.Single(await Processor().GetContactInfoByEmail("Bob@Example.com"));
        Assert.Equal(("Bob", "2|Contacts"), (contact.FirstName, contact.ContactRawData));
        // The address is lower-cased before sending, and its @ is percent-encoded in the query.
        Assert.Equal("?email=bob%40example.com", Assert.Single(_crm.To("/contacts")).Query);
    }

    // Job: text search, at most the count asked for.
    [Fact]
    public async Task SearchContacts_ReturnsMatchesUpToMax()
    {
        var found = (await Processor().SearchContacts("ann", 5)).Select(c => c.FirstName).ToArray();
        // ann matches Ann and Anna but not Bob, in id order; a maximum of 1 keeps only Ann.
        Assert.Equal(["Ann", "Anna"], found);
        Assert.Equal(["Ann"], (await Processor().SearchContacts("ann", 1)).Select(c => c.FirstName));
    }

    // Job: contact paging.
    [Fact]
    public async Task GetCrmContactsPage_ReturnsThePage()
    {
        var page = await Processor().GetCrmContactsPage(1, 2);
        // Page 1 of size 2 holds only Anna, so pages count from 0: page 0 is Ann and Bob.
        Assert.Equal(["Anna"], page.Contacts.Select(c => c.FirstName));
        Assert.Equal("?page=1&size=2", Assert.Single(_crm.To("/contacts")).Query);
    }

    // Job: contact creation, the JSON body built from the template's tree of values.
    [Fact]
    public async Task CreateContactFromClient_PostsJsonTreeAndReturnsContact()
    {
        // The empty third argument adds nothing to the body, as the full comparison below shows.
        var created = Assert.Single(await Processor().CreateContactFromClient("Cy", "New", "", "+44 20 7946 0009", "CY@example.com"));
        Assert.Equal(("Cy", "New", "4|Contacts"), (created.FirstName, created.LastName, created.ContactRawData));

        var body = JObject.Parse(Assert.Single(_crm.To("/contacts")).Body);
        var expected = JObject.Parse("""
            {"first":"Cy","last":"New","email":"cy@example.com","priority":3,"subscribed":true,
             "source":{"channel":"phone"},"phones":[{"number":"+44 20 7946 0009"}]}
            """);
        // DeepEquals ignores property order but compares token types, so priority must be a number
        // and subscribed a boolean. The address is lower-cased while the phone keeps its spaces.
        // The body text serves as the failure message.
        Assert.True(JToken.DeepEquals(expected, body), body.ToString());
    }

    // Job: call report; a call reported as an inbound missed call goes out as inbound.
    [Fact]
    public async Task ReportCall_PostsTheCall()
    {
        // Start and end are 65 seconds apart, which the report shows as 01:05. The entity 1 is the
        // part of ContactRawData before the bar.
        var call = new CallEndedEvent
        {
            CallType = CallType.InMissed, PhoneNumber = "+442079460001", ContactName = "Ann Lee", AgentExtension = "100",
            ContactRawData = "1|Contacts", StartTime = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc),
            EndTime = new DateTime(2026, 1, 2, 10, 1, 5, DateTimeKind.Utc), Recording = new RecordingData(7, "https://pbx/rec/7", "", ""),
        };
        Assert.True(await Processor().ReportCall(call));

        var report = Assert.Single(_crm.Reports);
        Assert.Equal(("InMissed", "Inbound", "1", "01:05", "https://pbx/rec/7"),
            ((string)report["type"], (string)report["direction"], (string)report["entity"], (string)report["duration"], (string)report["recording"]));
        call.CallType = CallType.OutAnswered;
        Assert.True(await Processor().ReportCall(call));
        Assert.Equal("Outbound", (string)_crm.Reports[1]["direction"]);
    }

    // Job: a report answered 429 is sent again after Retry-After.
    [Fact]
    public async Task ReportCall_429_RetriedAfterRetryAfter()
    {
        // The service answers 429 once, with Retry-After of one second, before accepting the
        // second request. The 0.9-second bound leaves room for timer resolution.
        _crm.TooManyRequests = 1;
        _crm.RetryAfter = "1";
        var started = DateTime.UtcNow;
        Assert.True(await Processor().ReportChat(new ChatEndedEvent { PhoneNumber = "+442079460001", ContactRawData = "1|Contacts", ChatMessages = "hi" }));

        Assert.Equal(2, _crm.To("/chats").Count);
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(0.9));
        Assert.Equal(("1", "hi"), ((string)_crm.Reports.Single()["entity"], (string)_crm.Reports.Single()["messages"]));
    }

    // Error path: 429 without a usable Retry-After is not retried; the report fails.
    [Theory]
    [InlineData(null)]
    [InlineData("soon")]
    public async Task ReportCall_429WithoutUsableRetryAfter_Fails(string retryAfter)
    {
        // With no Retry-After value, or one that is neither seconds nor a date, the engine sends
        // once and gives up despite the 429.
        _crm.TooManyRequests = 5;
        _crm.RetryAfter = retryAfter;
        Assert.False(await Processor().ReportCall(new CallEndedEvent { CallType = CallType.InAnswered, PhoneNumber = "1" }));
        Assert.Single(_crm.To("/calls"));
        Assert.Empty(_crm.Reports);
    }

    // Job: call-flow lookup: the scenario LookupFromCFD_<entity>_<query>, the raw answer back.
    [Fact]
    public async Task LookupFromCallFlowDesigner_ReturnsRawAnswer()
    {
        var answer = await Processor().LookupFromCallFlowDesigner(EntityTypes.Contacts, CFDQueryTypes.LookupByNumber, "+44 20");
        // The answer is the service's body as text; the + and space of the value are
        // percent-encoded as %2B and %20. The LookupID query comes back as an empty string rather
        // than an error.
        Assert.Equal("raw:?number=%2B44%2020&entity=Contacts", answer);
        Assert.Equal("", await Processor().LookupFromCallFlowDesigner(EntityTypes.Contacts, CFDQueryTypes.LookupID, "1"));
    }

    // Job: a scenario run by name with parameters, its Result output back.
    [Fact]
    public async Task ExecuteScenarioByName_ReturnsResult()
    {
        var result = await Processor().ExecuteScenarioByName("ContactName", [new("Who", "anna@example.com")], false);
        Assert.Equal("Anna Bell", result);
    }

    // Job: basic authentication from the template's parameters and options.
    [Fact]
    public async Task BasicAuthentication_SentWithRequests()
    {
        // The service accepts only this header: Base64 of the user agent, a colon and the options'
        // Password value. The template therefore takes the password from MemoryOptions.
        _crm.RequiredAuthorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("agent:secret"));
        Assert.Single(await Processor(CrmTemplates.BasicAuthentication).GetContactInfo("+44 20 7946 0002", InteractionTypes.OutboundCall));
        // For an outbound call the number keeps its plus sign, encoded as %2B, with spaces
        // removed.
        Assert.Equal("?phone=%2B442079460002&direction=Outbound&interaction=OutboundCall", _crm.To("/contacts")[0].Query);

        _options.SetValue("Password", "wrong");
        Assert.Empty(await Processor(CrmTemplates.BasicAuthentication).GetContactInfo("+44 20 7946 0002", InteractionTypes.OutboundCall));

        // A password outside ASCII is sent as its UTF-8 bytes.
        _options.SetValue("Password", "pässwort");
        _crm.RequiredAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("agent:pässwort"));
        Assert.Single(await Processor(CrmTemplates.BasicAuthentication).GetContactInfo("+44 20 7946 0002", InteractionTypes.OutboundCall));
    }

    // Job: scenario authentication: the token from the Auth scenario, kept with its expiry and the
    // refresh token in the options storage, reused by the next processor and by CreateKeepingAuth.
    [Fact]
    public async Task ScenarioAuthentication_TokenKeptInOptionsStorage()
    {
        _crm.RequiredAuthorization = "Bearer token-1";
        _options.SetValue("RefreshToken", "refresh-0");
        var processor = Processor(CrmTemplates.ScenarioAuthentication);
        Assert.Single(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));

        // The first lookup signs in with the stored refresh token in a form-encoded body. The
        // returned token, its new refresh token and an expiry more than 59 minutes ahead are then
        // written back to the options.
        Assert.Equal("grant_type=refresh_token&refresh_token=refresh-0", Assert.Single(_crm.To("/token")).Body);
        Assert.Equal("token-1", _options.GetValue("_bearer"));
        Assert.Equal("refresh-1", _options.GetValue("RefreshToken"));
        Assert.True(DateTime.Parse(_options.GetValue("_bearerExpirationUtc")).ToUniversalTime() > DateTime.UtcNow.AddMinutes(59));

        Assert.Single(await Processor(CrmTemplates.ScenarioAuthentication).GetContactInfoByEmail("ann@example.com"));
        var kept = processor.CreateKeepingAuth(CrmTemplates.Template(CrmTemplates.ScenarioAuthentication), _options);
        Assert.Equal("Ann Lee", await kept.ExecuteScenarioByName("ContactName", [new("Who", "ann@example.com")], false));
        // A second processor and the one from CreateKeepingAuth both reuse the stored bearer, so
        // the service issued only one token.
        Assert.Equal(1, _crm.TokensIssued);
    }

    // Error path: a token the service refuses (401) is dropped from the options storage, so the
    // next request signs in again.
    [Fact]
    public async Task ScenarioAuthentication_RefusedTokenRenewed()
    {
        _crm.RequiredAuthorization = "Bearer token-2";
        _options.SetValue("RefreshToken", "refresh-0");
        var processor = Processor(CrmTemplates.ScenarioAuthentication);
        // The token from the first sign-in is refused, since only token-2 is accepted. The lookup
        // comes back empty, and the expiry is cleared so the token no longer counts.
        Assert.Empty(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
        Assert.Equal("", _options.GetValue("_bearerExpirationUtc"));

        Assert.Single(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
        // The second sign-in uses refresh-1, the refresh token stored by the first.
        Assert.Equal("grant_type=refresh_token&refresh_token=refresh-1", _crm.To("/token")[1].Body);
    }

    // Job: debugger attached: scenario steps, the request and the result reported to it.
    [Fact]
    public async Task AttachDebugger_ReportsScenarioSteps()
    {
        var debugger = new RecordingDebugger();
        var processor = Processor();
        processor.AttachDebugger(debugger);
        await processor.GetContactInfoByEmail("ann@example.com");

        // Response texts are filtered out because their content varies. The remaining events must
        // arrive in exactly this order, ending with the result's first names.
        Assert.Equal(["started LookupByEmail", "request " + _crm.Url, "response", "variables 5", "finished LookupByEmail", "result Ann"],
            debugger.Events.Where(e => !e.StartsWith("text ")).ToArray());
    }

    // Error path: CRM service not reachable: lookups give nothing and the debugger gets the error;
    // a scenario run by name throws it.
    [Fact]
    public async Task ServerNotReachable()
    {
        _options.SetValue("ServiceUrl", "http://127.0.0.1:" + ClosedPort());
        var debugger = new RecordingDebugger();
        var processor = Processor();
        processor.AttachDebugger(debugger);
        // A lookup swallows the connection error and hands it to the debugger once, while a
        // scenario run by name lets it propagate.
        Assert.Empty(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
        Assert.IsType<HttpRequestException>(debugger.Exceptions.Single());
        await Assert.ThrowsAsync<HttpRequestException>(() => processor.ExecuteScenarioByName("ContactName", [new("Who", "x")], false));
    }
}

/// <summary>
/// Records engine callbacks for assertions. Most go into Events as a kind word plus a detail, in
/// call order. Exceptions go to Exceptions, and request messages, such as the MongoDB document, go
/// to Messages, kept apart from Events.
/// </summary>
internal sealed class RecordingDebugger : ICrmProcessorDebugger
{
    public List<string> Events { get; } = new();
    public List<Exception> Exceptions { get; } = new();
    public List<string> Messages { get; } = new();
    public void ScenarioStarted(ProtocolScenario scenario) => Events.Add("started " + scenario.Id);
    public void ScenarioRequestTextObtained(string request) => Events.Add("request " + request);
    public void ScenarioRequestFormObtained(Dictionary<string, string> formValues) => Events.Add("form");
    public void ScenarioRequestMessageObtained(string message) => Messages.Add(message);
    public void ScenarioResponseTextObtained(string response) => Events.Add("text " + response);
    public void ScenarioResponseFinished(ProtocolScenario scenario, ResponseRepresentation response) => Events.Add("response");
    public void ScenarioVariableSet(List<VariableMatchingResult> variables) => Events.Add("variables " + variables.Count);
    public void ScenarioFinished(ProtocolScenario scenario) => Events.Add("finished " + scenario.Id);
    public void ResultObtained(IEnumerable<CrmSearchResult> result) => Events.Add("result " + string.Join(",", result.Select(r => r.FirstName)));
    public void ExceptionObtained(Exception exception) => Exceptions.Add(exception);
}
