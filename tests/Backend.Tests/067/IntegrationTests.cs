/*
 * Drives the management host over HTTP to test the Microsoft 365 and Google Workspace webhook
 * routes, the two provisioning endpoints, external sign-in redirects, the CRM OAuth callback and
 * packet capture. Each test creates the users or parameters it needs and signs in through the
 * login endpoint to get a bearer token. In finally blocks it restores parameters and deletes
 * users, so later tests in the shared collection start from the earlier state. Much of the host's
 * work finishes after the HTTP answer, so effects are checked by polling with a bounded wait.
 */
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Caching.Memory;
using Integration.Google;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part067;

/// <summary>Webhooks, integration set-up, sign-in challenges and packet capture by HTTP against the program's own host.</summary>
[Collection(ManagementConsoleCollection.Name)]
public class IntegrationTests
{
    /// <summary>
    /// Every user created here gets this password, and SignIn sends it together with the
    /// extension's number.
    /// </summary>
    const string Password = "Integ-pw67";
    static readonly IPhoneSystem Ps = PhoneSystem.Root;

    /// <summary>
    /// Posts the credentials as JSON, fails the test unless the answer is 200, and reads the bearer
    /// token from Token.access_token; Prop makes both lookups ignore the casing the server uses.
    /// </summary>
    static async Task<string> SignIn(HttpClient client, Extension ext)
    {
        var ok = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        using var body = JsonDocument.Parse(await ok.Content.ReadAsStringAsync());
        return Prop(Prop(body.RootElement, "Token"), "access_token").GetString();
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case; First throws when nothing
    /// matches, which fails the test, and EnumerateObject throws if e is not a JSON object.
    /// </summary>
    static JsonElement Prop(JsonElement e, string name) =>
        e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Content defaults to null, so GET requests built here carry no body.
    /// </summary>
    static HttpRequestMessage Bearer(HttpMethod method, string url, string token, HttpContent content = null) =>
        new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }, Content = content };

    /// <summary>
    /// Json("") still sets the JSON content type but sends an empty body, which the notification
    /// test uses for its refused case.
    /// </summary>
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Microsoft_365_routes_echo_their_validation_and_take_notifications_up_to_the_licence()
    {
        // Each route gets its own token built from its length, so an echo proves the route
        // returned its own query value: "users" expects "v-5" and "presence" expects "v-8".
        using var client = ManagementConsoleHost.Client();
        foreach (var route in new[] { "users", "ada@m365.example/contacts", "shared/box@m365.example/contacts", "presence", "ada@m365.example/calendar/events" })
        {
            // The validation handshake is posted with no body at all.
            var echo = await client.PostAsync($"m365/{route}?validationToken=v-{route.Length}", null);
            Assert.Equal($"v-{route.Length}", await echo.Content.ReadAsStringAsync());
        }

        // a shared mailbox's deleted contact: 043's processor drops it, the licence (IsProfessional) being refused, so the company entry stays
        var entry = Ps.GetTenant().CreatePhoneBookEntry();
        // The entry is saved before the notifications go out so its survival afterwards can be
        // checked.
        entry.FirstName = "Shared67";
        entry.PhoneNumber = "5556700";
        entry.Save();
        try
        {
            // One deleted-contact notification for id c67 goes to every route, including
            // lifecycleNotifications, which the echo loop does not cover.
            var notification = "{\"value\":[{\"changeType\":\"deleted\",\"clientState\":\"x\",\"resource\":\"contacts/c67\",\"resourceData\":{\"id\":\"c67\"}}]}";
            foreach (var route in new[] { "users", "ada@m365.example/contacts", "shared/box@m365.example/contacts", "presence", "ada@m365.example/calendar/events", "lifecycleNotifications" })
                Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync($"m365/{route}", Json(notification))).StatusCode);
            // An Accepted status alone says nothing about processing, so the entry is looked up
            // again by its ID.
            Assert.NotNull(Ps.GetByID<PhoneBookEntry>(entry.ID));
            // a notification without its body is refused
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("m365/ada@m365.example/contacts", Json(""))).StatusCode);
        }
        finally
        {
            // Deleting in finally keeps a failed assertion from leaving the phone book entry
            // behind.
            entry.Delete();
        }
    }

    [Fact]
    public async Task Google_channels_act_only_with_their_secret()
    {
        // A parameter that was absent is snapshotted as null, and Restore then deletes it instead
        // of writing it back.
        var saved = new[] { "GW_CALENDAR_NOTIFICATION_SECRET", "GW_NOTIFICATION_SECRET", "GOOGLE_WORKSPACE_CONFIG" }.ToDictionary(n => n, Ps.GetParameterValue);
        var repository = ManagementConsoleHost.Host.Services.GetRequiredService<IGoogleConfigurationRepository>();
        // The random suffix keeps the user id, and so the statistic key, apart from leftovers of
        // other runs.
        var userId = "gw67" + Random.Shared.Next(100000, 999999);
        var ext = ManagementConsoleHost.MakeUser(Password);
        // The directory notification below names this id, which is how it reaches this extension.
        ext.SetProperty("GW_CLIENT_ID", userId);
        ext.Enabled = true;
        ext.Save();
        using var client = ManagementConsoleHost.Client();
        // Builds a channel POST with the token and resource-state headers; the body defaults to an
        // empty JSON object.
        HttpRequestMessage Message(string url, string token, string state, string body = "{}") =>
            new(HttpMethod.Post, url) { Headers = { { "X-Goog-Channel-Token", token }, { "X-Goog-Resource-State", state } }, Content = Json(body) };
        // The test treats a statistic keyed by the user id under S_OFFICE365_CALENDAR as the sign
        // that a calendar sync was queued.
        bool queued() => Ps.InitializeStatistics("S_OFFICE365_CALENDAR").Any(s => s.Key == userId);
        try
        {
            // calendar channel: the token is the hash of the stored secret and the user id
            Ps.SetParameter("GW_CALENDAR_NOTIFICATION_SECRET", "calendar-secret-67");
            // The expected token is the lower-case hex SHA-256 of the secret followed by the user
            // id; prefixing "wrong" yields a token that cannot match.
            var token = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("calendar-secret-67" + userId)));
            // A bad token still gets 200, so only the absence of a queued sync shows it was
            // rejected.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Message($"goowork/calendar/{userId}", "wrong" + token, "exists"))).StatusCode);
            Assert.False(queued());
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Message($"goowork/calendar/{userId}", token, "exists"))).StatusCode);
            await Until(queued, "calendar sync queued");

            // directory channel: the stored value is the hash of the channel's secret; a deleted user disables its extension
            var config = repository.Configuration.DeepClone();
            config.UserSyncConfiguration.IsEnabled = true;
            // directory sync only: the test checks no calendar presence
            config.UserSyncConfiguration.UseCalendarEventsAsPresence = false;
            repository.SaveConfiguration(config);
            // The secret is 128 characters, and the stored parameter holds only its hash, so the
            // server must hash what the channel presents before comparing.
            var secret = new string('k', 127) + "7";
            Ps.SetParameter("GW_NOTIFICATION_SECRET", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret))));
            var deleted = "{\"id\":\"" + userId + "\",\"primaryEmail\":\"u@gw.example\"}";
            // The wrong token has the same 128-character length as the secret, so only its content
            // differs.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Message("goowork/directory", new string('w', 128), "delete", deleted))).StatusCode);
            // A fixed pause gives a wrongly accepted message time to act before the check that the
            // extension is still enabled.
            await Task.Delay(300);
            // Looking the extension up by number reads its stored state rather than the local
            // object.
            Assert.True(((Extension)Ps.GetDNByNumber(ext.Number)).Enabled);
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Message("goowork/directory", secret, "delete", deleted))).StatusCode);
            // The deletion runs after the 200 answer, so the disabled state is polled for.
            await Until(() => !((Extension)Ps.GetDNByNumber(ext.Number)).Enabled, "extension disabled");
            // a channel message without its token header is refused
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("goowork/directory", Json(deleted))).StatusCode);
        }
        finally
        {
            // Removing the queued statistics keeps this user's key from lingering after the test.
            foreach (var stat in Ps.InitializeStatistics("S_OFFICE365_CALENDAR").Where(s => s.Key == userId))
                stat.Delete();
            foreach (var (name, value) in saved)
                Restore(name, value);
            // The extension is deleted last, after the parameters it depended on are restored.
            ext.Delete();
        }
    }

    [Fact]
    public async Task Google_provision_saves_key_configuration_bucket_and_audit_but_leaves_mail_behind_the_licence()
    {
        // The mail server type is snapshotted as well, even though the test asserts that
        // provisioning leaves it unchanged.
        var names = new[] { "GOOGLE_WORKSPACE_CONFIG", ParameterDefinitions.RemoteStorage.Name, ParameterDefinitions.MailServerType.Name, "GOOGLE_SERVICEACCOUNT_KEY" };
        var saved = names.ToDictionary(n => n, Ps.GetParameterValue);
        var admin = MakeAdmin();
        using var client = ManagementConsoleHost.Client();
        // The host's own data source is used to count audit rows directly in the database.
        var dataSource = ManagementConsoleHost.Host.Services.GetRequiredService<Npgsql.NpgsqlDataSource>();
        try
        {
            var access = await SignIn(client, admin);
            // the administrator's settings page carries the link to the set-up portal with a token for the provisioning role
            var settings = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/GoogleSettings", access));
            var text = await settings.Content.ReadAsStringAsync();
            Assert.True(settings.StatusCode == HttpStatusCode.OK, text);
            using var doc = JsonDocument.Parse(text);
            // The settings page's ProvisionUrl carries, in its access_token query value, a token
            // different from the administrator's sign-in token.
            var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(new Uri(Prop(doc.RootElement, "ProvisionUrl").GetString()).Query);
            var provisionToken = query["access_token"].ToString();

            var key = "{\"type\":\"service_account\",\"project_id\":\"proj-67\",\"client_email\":\"sa@proj-67.example\"}";
            // Only the service account key varies between calls; allowMail is always true.
            string Body(string serviceAccountKey) => JsonSerializer.Serialize(new
            {
                projectId = "proj-67", customerId = "cust-67", usersSynchronization = true, personalContactsSync = true, useCalendarEventsAsPresence = false,
                serviceAccountKey, allowMail = true, useTranscription = false, noReplyEmail = "noreply@gw.example", bucketName = "pbx-bucket-67",
            });
            // With no Authorization header the endpoint answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("googleworkspace/provision", Json(Body("e30="))).ConfigureAwait(false)).StatusCode);
            // The administrator's own sign-in token lacks the provisioning role, so the endpoint
            // answers 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Post, "googleworkspace/provision", access, Json(Body("e30="))))).StatusCode);
            // The provisioning token passes, but a key that is not valid base64 is refused with
            // 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(Bearer(HttpMethod.Post, "googleworkspace/provision", provisionToken, Json(Body("not base64!"))))).StatusCode);
            // The mail type is read after the refused calls and before the successful one, so the
            // later comparison isolates the successful provision.
            var mail = Ps.GetParameterValue(ParameterDefinitions.MailServerType.Name);

            // Per the assertions below, storage keeps the encoded key in GbJson, while
            // GOOGLE_SERVICEACCOUNT_KEY holds the decoded JSON.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
            var answer = await client.SendAsync(Bearer(HttpMethod.Post, "googleworkspace/provision", provisionToken, Json(Body(encoded))));
            Assert.True(answer.StatusCode == HttpStatusCode.NoContent, await answer.Content.ReadAsStringAsync());
            var config = ManagementConsoleHost.Host.Services.GetRequiredService<IGoogleConfigurationRepository>().Configuration;
            // A tuple comparison checks the project, the customer and the personal-contacts flag
            // in one assertion.
            Assert.Equal(("proj-67", "cust-67", true), (config.ProjectId, config.CustomerId, config.UserSyncConfiguration.IsSyncPersonalContacts));
            var storage = _BRIVOLIA.Filesystem.LocationSettings.Read(Ps);
            Assert.Equal((_BRIVOLIA.Filesystem.FileSystemType.GoogleCloudBucket, "pbx-bucket-67", encoded), (storage.FileSystemType, storage.GbPath, storage.GbJson));
            Assert.Equal(key, Ps.GetParameterValue("GOOGLE_SERVICEACCOUNT_KEY"));
            // allowMail was true, yet the mail server type must be the same as before.
            Assert.Equal(mail, Ps.GetParameterValue(ParameterDefinitions.MailServerType.Name));

            // Polls up to 50 times, 100 ms apart (about 5 s), until two audit rows appear; the
            // delay sits in the loop's increment, so it runs after each query.
            long audited = 0;
            for (var i = 0; i < 50 && audited < 2; i++, await Task.Delay(100))
            {
                // The LIKE pattern matches user names that start with the administrator's number
                // followed by a space.
                await using var cmd = dataSource.CreateCommand("select count(*) from audit_log where user_name like $1 and object_type=$2");
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = admin.Number + " %" });
                // The object type is compared as the enum's integer value.
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (int)CfgItemType.ActiveDirectory });
                audited = (long)await cmd.ExecuteScalarAsync();
            }
            // The count must be exactly two, so leftover rows from an earlier run would fail it;
            // the finally block removes them.
            Assert.Equal(2, audited);
        }
        finally
        {
            // The same pattern deletes this administrator's audit rows so a rerun starts from
            // zero.
            await using (var cmd = dataSource.CreateCommand("delete from audit_log where user_name like $1"))
            {
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = admin.Number + " %" });
                await cmd.ExecuteNonQueryAsync();
            }
            foreach (var (name, value) in saved)
                Restore(name, value);
            admin.Delete();
        }
    }

    [Fact]
    public async Task Microsoft_365_provision_is_refused_without_its_role_or_with_a_bad_certificate()
    {
        var admin = MakeAdmin();
        using var client = ManagementConsoleHost.Client();
        try
        {
            var access = await SignIn(client, admin);
            // The administrator's token buys a separate provisioning token through this function
            // call.
            var tokenAnswer = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/Microsoft365Integration/Pbx.GetMicrosoftAccessToken()", access));
            var text = await tokenAnswer.Content.ReadAsStringAsync();
            Assert.True(tokenAnswer.StatusCode == HttpStatusCode.OK, text);
            using var doc = JsonDocument.Parse(text);
            var provisionToken = Prop(doc.RootElement, "value").GetString();
            var body = JsonSerializer.Serialize(new
            {
                applicationId = Guid.NewGuid().ToString(), tenantId = Guid.NewGuid().ToString(), certificate = Convert.ToBase64String([1, 2, 3]),
                permissions = new[] { "User.Read.All" }, username = "admin@m365.example",
            });
            // The plain sign-in token is refused with 403 before the body is judged.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Post, "office365/provision", access, Json(body)))).StatusCode);
            var bad = await client.SendAsync(Bearer(HttpMethod.Post, "office365/provision", provisionToken, Json(body)));
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            // The provisioning token passes the role check, and the 400 answer's text must name
            // the certificate as the problem.
            Assert.Contains("Certificate", await bad.Content.ReadAsStringAsync());
            // the presence sign-in's answer carries the token in its form (state): the role passes, the code is required
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("OAuth2Presence", new FormUrlEncodedContent([new("state", provisionToken)]))).StatusCode);
        }
        finally
        {
            admin.Delete();
        }
    }

    [Fact]
    public async Task Sign_in_challenges_go_to_the_configured_authorities()
    {
        var saved = new[] { "GOOGLE_CONFIG", "OFFICE365_CONFIG" }.ToDictionary(n => n, Ps.GetParameterValue);
        // Automatic redirects are off so the 302 answer and its Location header can be inspected
        // instead of followed to outside hosts.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ManagementConsoleHost.BaseAddress };
        var services = ManagementConsoleHost.Host.Services;
        try
        {
            // an installed system has the parameter: its change is what the sign-in scheme follows
            if (saved["GOOGLE_CONFIG"] == null)
                Ps.SetParameter("GOOGLE_CONFIG", "{}");
            // Saves the Google OAuth client id and secret that the redirect below must carry.
            services.GetRequiredService<IGoogleConfigurationRepository>().SaveConfiguration(new GoogleOAuthConfiguration("cid-67.example", "secret-67", true));
            // Only the public application id is set, and the "oidc" scheme is expected to pick it
            // up as its ClientId.
            services.GetRequiredService<Graph.Access.Configuration.IMicrosoft365ConfigurationRepository>().WriteConfig(
                new Graph.Access.Configuration.Microsoft365Configuration { Public = { ApplicationId = "app-67" } });
            var oidc = services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions>>();
            // The options monitor reflects the change asynchronously, so the test polls until the
            // scheme's ClientId is app-67.
            await Until(() => oidc.Get("oidc").ClientId == "app-67", "sign-in scheme set up");
            using (var options = JsonDocument.Parse(await client.GetStringAsync("SignIn/options")))
                Assert.True(Prop(options.RootElement, "IsGoogleSignInAllowed").GetBoolean());

            // The webmeeting value only rides along in the query; the assertions look at the
            // redirect target.
            var google = await client.GetAsync("SignIn/google?webmeeting=m67");
            Assert.True(google.StatusCode == HttpStatusCode.Redirect, await google.Content.ReadAsStringAsync());
            var to = google.Headers.Location;
            Assert.StartsWith("https://accounts.google.com/", to.ToString());
            var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(to.Query);
            Assert.Equal("cid-67.example", query["client_id"]);
            // The callback path is checked by suffix because the host part depends on the test
            // host.
            Assert.EndsWith("/oauth2google", query["redirect_uri"].ToString());

            // the authority's metadata document is where the outside server would answer: stood in here by its authorization endpoint
            var ms = oidc.Get("oidc");
            Assert.Equal("https://login.microsoftonline.com/common", ms.Authority);
            // The options instance from the monitor is edited in place; the test relies on the
            // handler reading that same instance on the next challenge.
            ms.ConfigurationManager = new Microsoft.IdentityModel.Protocols.StaticConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>(
                new() { AuthorizationEndpoint = ms.Authority + "/oauth2/v2.0/authorize" });
            var microsoft = await client.GetAsync("SignIn/microsoft");
            Assert.Equal(HttpStatusCode.Redirect, microsoft.StatusCode);
            // The redirect must go to the authorization endpoint set just above.
            Assert.StartsWith("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?", microsoft.Headers.Location.ToString());
            query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(microsoft.Headers.Location.Query);
            Assert.Equal("app-67", query["client_id"]);
            Assert.EndsWith("/oauth2office2", query["redirect_uri"].ToString());
        }
        finally
        {
            foreach (var (name, value) in saved)
                Restore(name, value);
        }
    }

    [Fact]
    public async Task Crm_callback_takes_a_cached_state_once_and_presence_code_needs_the_role()
    {
        using var client = ManagementConsoleHost.Client();
        // A state that was never cached is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/OAuth2Crm?state=unknown67&code=c")).StatusCode);
        var cache = ManagementConsoleHost.Host.Services.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();
        // Placing the state object in the host's memory cache under the state key makes the next
        // callback find it.
        cache.Set("state67", new XAPI.Models.CrmIntegration.XOauthStateParam { Variable = "AccessToken", RedirectUri = "https://127.0.0.1/cb" });
        var first = await client.GetAsync("api/OAuth2Crm?state=state67&code=c");
        // Only "not 400" is asserted, so whatever the first callback does after taking the state
        // is left open.
        Assert.NotEqual(HttpStatusCode.BadRequest, first.StatusCode);
        // Reusing the same state gives 400, showing the first call removed the cache entry.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/OAuth2Crm?state=state67&code=c")).StatusCode);

        var user = ManagementConsoleHost.MakeUser(Password);
        try
        {
            var access = await SignIn(client, user);
            // With a code present, a state that is not a token is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("OAuth2Presence", new FormUrlEncodedContent([new("code", "c67"), new("state", "not-a-token")]))).StatusCode);
            // A valid token for an ordinary user lacks the role, so it gets 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("OAuth2Presence", new FormUrlEncodedContent([new("code", "c67"), new("state", access)]))).StatusCode);
        }
        finally
        {
            user.Delete();
        }
    }

    [Fact]
    public async Task Packet_capture_on_the_loopback_is_started_and_downloaded_by_an_administrator()
    {
        var admin = MakeAdmin();
        var user = ManagementConsoleHost.MakeUser(Password);
        using var client = ManagementConsoleHost.Client();
        try
        {
            // A plain user's token is refused with 403 before any administrator signs in.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Get, "webclient/api/Capture/Settings", await SignIn(client, user)))).StatusCode);
            var access = await SignIn(client, admin);
            var settings = await client.SendAsync(Bearer(HttpMethod.Get, "webclient/api/Capture/Settings", access));
            var text = await settings.Content.ReadAsStringAsync();
            Assert.True(settings.StatusCode == HttpStatusCode.OK, text);
            using (var doc = JsonDocument.Parse(text))
            {
                // The loopback interface must be offered, and no capture may be running yet.
                Assert.Contains("lo", Prop(doc.RootElement, "Interfaces").EnumerateArray().Select(i => i.GetString()));
                Assert.False(Prop(doc.RootElement, "IsCaptureOngoing").GetBoolean());
            }

            // the start answer lasts as long as the capture
            using var capturing = new HttpClient { BaseAddress = ManagementConsoleHost.BaseAddress, Timeout = TimeSpan.FromMinutes(1) };
            // The start request is not awaited; its own client has a one-minute timeout because
            // the answer stays open while the capture runs.
            var start = capturing.SendAsync(Bearer(HttpMethod.Post, "webclient/api/Capture/Start", access, Json("{\"Interface\":\"lo\"}")));
            // Reads the settings again with the administrator's token and reports
            // IsCaptureOngoing.
            async Task<bool> ongoing()
            {
                using var doc = JsonDocument.Parse(await (await client.SendAsync(Bearer(HttpMethod.Get, "webclient/api/Capture/Settings", access))).Content.ReadAsStringAsync());
                return Prop(doc.RootElement, "IsCaptureOngoing").GetBoolean();
            }
            // Polls up to 50 times, 100 ms apart; the assertion then checks the state once more.
            for (var i = 0; i < 50 && !await ongoing(); i++)
                await Task.Delay(100);
            Assert.True(await ongoing());
            // The pause and the metrics request give the loopback capture traffic to record.
            await Task.Delay(1000);
            await client.GetAsync("metrics");

            // The download passes the token in the query string instead of a header.
            var download = await client.GetAsync("webclient/api/Capture/Download?access_token=" + access);
            var file = await download.Content.ReadAsByteArrayAsync();
            // On failure, the answer body is shown as text in the assertion message.
            Assert.True(download.StatusCode == HttpStatusCode.OK, Encoding.UTF8.GetString(file));
            // The file's first four bytes must equal this fixed signature.
            Assert.Equal(new byte[] { 0xd4, 0xc3, 0xb2, 0xa1 }, file[..4]);
            // The file must be longer than 40 bytes for the test to count packets as captured.
            Assert.True(file.Length > 24 + 16, "packets captured");
            // The start request is awaited only after the download, which the test expects to have
            // ended the capture and closed its answer.
            Assert.Equal(HttpStatusCode.OK, (await start).StatusCode);
            // the file goes with its download
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("webclient/api/Capture/Download?access_token=" + access)).StatusCode);
        }
        finally
        {
            admin.Delete();
            user.Delete();
        }
    }

    /// <summary>A user with the system administrators' role in the default group.</summary>
    static Extension MakeAdmin()
    {
        // Builds on an ordinary user and then grants it the system_admins role.
        var ext = ManagementConsoleHost.MakeUser(Password);
        // If no root group exists, one named __DEFAULT__ is created with six roles, each role's
        // rights XML naming only that role.
        var group = Ps.RootGroup();
        if (group == null)
        {
            group = Ps.GetTenant().CreateGroup("__DEFAULT__",
                [.. new[] { "system_owners", "system_admins", "group_owners", "managers", "receptionists", "users" }.Select(r => new RoleDescription { Name = r, RightsData = $"<role name=\"{r}\"/>" })]);
            group.Save();
        }
        // Any existing membership in that group is dropped before the system_admins membership is
        // added, so the user never holds two memberships in it.
        ext.GroupMembership = [.. ext.GroupMembership.Where(m => m.Group?.ID != group.ID), group.CreateGroupMember(ext, "<role name=\"system_admins\"/>")];
        ext.Save();
        return ext;
    }

    static void Restore(string name, string value)
    {
        // A null snapshot means the parameter did not exist before, so it is deleted rather than
        // set.
        if (value != null)
            Ps.SetParameter(name, value);
        else
            Ps.DeleteParameter(name);
    }

    /// <summary>
    /// Checks up to 100 times, 100 ms apart (about 10 s); the condition is evaluated once more for
    /// the assertion, so a change after the last wait still passes, and what names the awaited
    /// state in the failure message.
    /// </summary>
    static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition(), what);
    }
}
