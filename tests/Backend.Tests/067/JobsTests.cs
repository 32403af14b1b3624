using _BRIVOLIA.GatewayService.Server;
using MyPhone.Notifications;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part067;

/// <summary>The program's jobs by HTTP against its own host (Program.CreateHostBuilder).</summary>
[Collection(ManagementConsoleCollection.Name)]
public class JobsTests
{
    const string Password = "Jobs-pw67";

    static async Task<(string Access, string Refresh)> SignIn(HttpClient client, Extension ext)
    {
        var ok = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        using var body = JsonDocument.Parse(await ok.Content.ReadAsStringAsync());
        var token = Prop(body.RootElement, "Token");
        return (token.GetProperty("access_token").GetString(), token.GetProperty("refresh_token").GetString());
    }

    static HttpRequestMessage Bearer(HttpMethod method, string url, string token, HttpContent content = null) =>
        new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }, Content = content };

    static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    static void Restore(IPhoneSystem ps, string name, string value)
    {
        if (value != null)
            ps.SetParameter(name, value);
        else
            ps.GetParameterByName(name)?.Delete();
    }

    static JsonElement Prop(JsonElement e, string name) =>
        e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    [Fact]
    public async Task Refresh_token_gives_a_new_access_token_until_logout_revokes_it()
    {
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, refresh) = await SignIn(client, ext);

            var renewed = await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", refresh)));
            Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
            using (var body = JsonDocument.Parse(await renewed.Content.ReadAsStringAsync()))
                Assert.False(string.IsNullOrEmpty(body.RootElement.GetProperty("access_token").GetString()));

            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", "not-a-token")))).StatusCode);

            var logout = await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/Logout", access));
            Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", refresh)))).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Xapi_own_user_with_the_token_and_policies_refuse_the_rest()
    {
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);

            var me = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/MyUser", access));
            var text = await me.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, me.StatusCode);
            using (var body = JsonDocument.Parse(text))
                Assert.Equal(ext.Number, body.RootElement.GetProperty("Number").GetString());

            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("xapi/v1/MyUser")).StatusCode);
            // an administrator's call (X.Admin) as a plain user
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/SystemStatus", access))).StatusCode);
            // packet capture (X.Admin) from the web client
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Get, "webclient/api/Capture/Settings", access))).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Web_client_session_is_opened_for_the_signed_in_user()
    {
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);
            var session = await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/MyPhone/session", access,
                JsonContent.Create(new { Name = "Webclient", Version = "20.0.0.0" })));
            var text = await session.Content.ReadAsStringAsync();
            Assert.True(session.StatusCode == HttpStatusCode.OK, text);
            using var body = JsonDocument.Parse(text);
            Assert.False(string.IsNullOrEmpty(Prop(body.RootElement, "SessionKey").GetString()));
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Provisioning_and_redirect_service_refuse_wrong_secrets()
    {
        using var client = ManagementConsoleHost.Client();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("p/wrongfoldersecret/abc")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("p1/no-such-link")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("rps/100:wrongkey/cfg.xml")).StatusCode);
    }

    [Fact]
    public async Task Call_flow_app_token_is_refused_without_an_enterprise_licence()
    {
        using var client = ManagementConsoleHost.Client();
        var answer = await client.PostAsync("connect/token", Form(("grant_type", "client_credentials"), ("client_id", "no-app-67"), ("client_secret", "secret")));
        Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("callcontrol")).StatusCode);
    }

    [Fact]
    public async Task Webhooks_echo_the_validation_token()
    {
        using var client = ManagementConsoleHost.Client();
        var m365 = await client.PostAsync("m365/notifications?validationToken=check-67", null);
        Assert.Equal("check-67", await m365.Content.ReadAsStringAsync());
        var hub = await client.GetAsync("sms/twilio/salt?hub.challenge=6767");
        Assert.Equal("6767", await hub.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_in_options_and_brand_without_licence_modules()
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ManagementConsoleHost.BaseAddress };
        using (var options = JsonDocument.Parse(await client.GetStringAsync("SignIn/options")))
        {
            Assert.False(Prop(options.RootElement, "IsGoogleSignInAllowed").GetBoolean());
        }
        using (var branding = JsonDocument.Parse(await client.GetStringAsync("SignIn/brandingOptions")))
        {
            Assert.Equal(JsonValueKind.Null, Prop(branding.RootElement, "BrandUrl").ValueKind);
        }
        var brand = await client.GetAsync("assets/img/brand");
        Assert.Equal("/assets/img/logo.png", brand.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Swagger_documents_only_when_enabled()
    {
        var ps = PhoneSystem.Root;
        var before = ps.GetParameterValue("ENABLE_SWAGGER");
        using var client = ManagementConsoleHost.Client();
        try
        {
            ps.SetParameter("ENABLE_SWAGGER", "0");
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("swagger/web/swagger.json")).StatusCode);
            ps.SetParameter("ENABLE_SWAGGER", "1");
            var doc = await client.GetAsync("swagger/web/swagger.json");
            var text = await doc.Content.ReadAsStringAsync();
            Assert.True(doc.StatusCode == HttpStatusCode.OK, text);
            Assert.Contains("webclient/api/Login/GetAccessToken", text);
        }
        finally
        {
            Restore(ps, "ENABLE_SWAGGER", before);
        }
    }

    [Fact]
    public async Task Gateway_logs_in_to_this_program_and_a_provider_webhook_opens_a_conversation_at_the_extension()
    {
        var gateway = ManagementConsoleHost.Host.Services.GetRequiredService<IGatewayService>();
        Assert.StartsWith(ManagementConsoleHost.BaseAddress.ToString(), gateway.ChannelUri);
        for (var i = 0; i < 100 && !gateway.IsConnected; i++)
            await Task.Delay(200);
        Assert.True(gateway.IsConnected);

        var ps = PhoneSystem.Root;
        var chat = (ps.GetParameterValue("CHAT_VERSION"), ps.GetParameterValue("CHAT_IS_ENABLED"));
        var ext = ManagementConsoleHost.MakeUser(Password);
        var provider = ps.CreateVoipProvider();
        provider.Save();
        var did = "55567" + Random.Shared.Next(10000, 99999);
        var salt = "hook" + Guid.NewGuid().ToString("N");
        var trunk = ps.GetTenant().CreateExternalLine(provider, "8" + Random.Shared.Next(1000000, 9999999));
        trunk.DIDNumbers = did;
        trunk.SetProperty("MESSAGING_ENABLED", "1");
        trunk.SetProperty("MESSAGING_PROVIDER_TYPE", "generic");
        trunk.SetProperty("MESSAGING_WEBHOOK", salt);
        trunk.Save();
        var rule = new ExternalLineRule { Line = trunk, Hours = new Schedule(RuleHoursType.AlwaysOpen) };
        rule.ForwardDestinations.OfficeHoursDestination = new DestinationStruct { To = DestinationType.Extension, Internal = ext };
        rule.Save();
        try
        {
            using var client = ManagementConsoleHost.Client();
            var message = "{\"data\":{\"event_type\":\"message.received\",\"payload\":{\"id\":\"m1\",\"from\":{\"phone_number\":\"+15550001167\"},\"to\":[{\"phone_number\":\"" + did + "\"}],\"text\":\"hello\"}}}";
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("sms/generic/wrong" + salt, new StringContent(message, Encoding.UTF8, "application/json"))).StatusCode);

            ps.SetParameter("CHAT_VERSION", "4");
            ps.SetParameter("CHAT_IS_ENABLED", "1");
            ChatPartyInfo conversation = null;
            // the chat switch reaches the client service through the store's notification
            for (var i = 0; i < 100 && conversation == null; i++)
            {
                var answer = await client.PostAsync($"sms/generic/{salt}", new StringContent(message, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
                (conversation, _) = await gateway.GetContext(ps.GetByID<ExternalLine>(trunk.ID), "generic", "+15550001167", did, null, true);
                if (conversation == null)
                    await Task.Delay(100);
            }
            Assert.NotNull(conversation);
            Assert.Contains(ext.Number, conversation.Party);
        }
        finally
        {
            Restore(ps, "CHAT_VERSION", chat.Item1);
            Restore(ps, "CHAT_IS_ENABLED", chat.Item2);
            rule.Delete();
            trunk.Delete();
            provider.Delete();
            ext.Delete();
        }
    }
}
