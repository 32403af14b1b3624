/*
 * Drives the program's HTTP endpoints and background jobs end to end against a shared test host.
 * Each test creates what it needs (a user, route point, trunk, files or parameters) and undoes it
 * in a finally block. SignIn gets an access and refresh token pair from the web client login, and
 * Bearer attaches the access token to later requests. Form builds the bodies the token endpoint
 * takes, and Prop reads JSON properties whatever their case. Several tests change global
 * parameters on PhoneSystem.Root and put them back with Restore, so the tests share state through
 * it and sit in one xUnit collection, which keeps them from running in parallel.
 */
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
    /// <summary>
    /// Shared by MakeUser and every sign-in in the file, so each created user and the logins made
    /// for it agree on the password.
    /// </summary>
    const string Password = "Jobs-pw67";

    /// <summary>
    /// Posts the extension number and Password as JSON to the web client login and fails the test
    /// unless the reply is 200. It then returns both tokens from the Token object. Token is found
    /// ignoring case through Prop, but access_token and refresh_token inside it must match exactly.
    /// </summary>
    static async Task<(string Access, string Refresh)> SignIn(HttpClient client, Extension ext)
    {
        var ok = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        using var body = JsonDocument.Parse(await ok.Content.ReadAsStringAsync());
        var token = Prop(body.RootElement, "Token");
        return (token.GetProperty("access_token").GetString(), token.GetProperty("refresh_token").GetString());
    }

    /// <summary>
    /// A null content leaves the request without a body, as the GET, logout, clear and delete calls
    /// below need.
    /// </summary>
    static HttpRequestMessage Bearer(HttpMethod method, string url, string token, HttpContent content = null) =>
        new(method, url) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }, Content = content };

    /// <summary>
    /// Keeps the tuples in their given order. A name given twice is sent twice.
    /// </summary>
    static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    /// <summary>
    /// Undoes a parameter change using the value read before the test. A non-null value is written
    /// back. A null value means the parameter did not exist, so the copy the test created is
    /// deleted if present.
    /// </summary>
    static void Restore(IPhoneSystem ps, string name, string value)
    {
        if (value != null)
            ps.SetParameter(name, value);
        else
            ps.GetParameterByName(name)?.Delete();
    }

    /// <summary>
    /// First throws when no property matches, or when e is not a JSON object, and that fails the
    /// test.
    /// </summary>
    static JsonElement Prop(JsonElement e, string name) =>
        e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    [Fact]
    public async Task Refresh_token_gives_a_new_access_token_until_logout_revokes_it()
    {
        // The user is made before the try, so finally always has an extension to delete. If
        // MakeUser throws, nothing is left to clean up.
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, refresh) = await SignIn(client, ext);

            // A refresh_token grant at the token endpoint must return a non-empty new
            // access_token.
            var renewed = await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", refresh)));
            Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
            using (var body = JsonDocument.Parse(await renewed.Content.ReadAsStringAsync()))
                Assert.False(string.IsNullOrEmpty(body.RootElement.GetProperty("access_token").GetString()));

            // The assertion fixes 401, not 400, as the answer to a well-formed grant that carries
            // an unknown refresh token.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", "not-a-token")))).StatusCode);

            // Logging out with the first access token must also revoke the refresh token issued
            // alongside it, as the next assertion checks.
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
    public async Task Ten_failed_logins_from_one_address_block_it()
    {
        var ps = PhoneSystem.Root;
        var ext = ManagementConsoleHost.MakeUser(Password);
        // a client behind the local reverse proxy, which names it in X-Forwarded-For (loopback itself is never blocked)
        var ip = $"192.0.2.{Random.Shared.Next(1, 255)}";
        // Builds a new message on each call because an HttpRequestMessage cannot be sent twice.
        // X-Forwarded-For makes the host count the failure against ip rather than against
        // loopback.
        HttpRequestMessage Login(string password) => new(HttpMethod.Post, "webclient/api/Login/GetAccessToken")
        {
            Headers = { { "X-Forwarded-For", ip } },
            Content = JsonContent.Create(new { Username = ext.Number, Password = password }),
        };
        try
        {
            using var client = ManagementConsoleHost.Client();
            // Nine wrong passwords stay under the limit, so no blacklist entry may exist for the
            // address yet.
            for (var i = 0; i < 9; i++)
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Login("wrong-pw"))).StatusCode);
            Assert.DoesNotContain(ps.GetAll<BlackListEntry>(), e => e.IPAddr == ip);
            // The tenth failure still answers 401, and afterwards exactly one entry for the
            // address must exist.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Login("wrong-pw"))).StatusCode);
            var entry = Assert.Single(ps.GetAll<BlackListEntry>(), e => e.IPAddr == ip);
            Assert.Equal(0, entry.BlockType);
            // the blocked address is refused even with the right password; others are not
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Login(Password))).StatusCode);
            // The same user with no forwarded header comes from loopback and signs in with 200.
            // This shows the block is tied to the address, not to the account.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password })).StatusCode);
        }
        finally
        {
            // Deletes every entry for the address. Otherwise a later run that draws the same octet
            // would start out blocked.
            foreach (var e in ps.GetAll<BlackListEntry>().Where(e => e.IPAddr == ip))
                e.Delete();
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

            // MyUser with the token must describe the signed-in extension, with Number matched
            // exactly.
            var me = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/MyUser", access));
            var text = await me.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, me.StatusCode);
            using (var body = JsonDocument.Parse(text))
                Assert.Equal(ext.Number, body.RootElement.GetProperty("Number").GetString());

            // With no Authorization header the answer is 401. The two calls below carry a valid
            // token without the needed role and get 403.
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
            // Opens a web client session with a name and version body. Prop then finds SessionKey
            // whatever its case.
            var session = await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/MyPhone/session", access,
                JsonContent.Create(new { Name = "Webclient", Version = "20.0.0.0" })));
            var text = await session.Content.ReadAsStringAsync();
            // Passes the reply text as the assertion message so the server's error shows when the
            // status is not 200. Later tests use the same pattern.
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
        // A wrong folder secret, an unknown one-time link and a wrong key in the rps path must
        // each answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("p/wrongfoldersecret/abc")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("p1/no-such-link")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("rps/100:wrongkey/cfg.xml")).StatusCode);
    }

    [Fact]
    public async Task One_time_link_from_the_xapi_gives_the_client_provisioning_file_with_a_refresh_token_once()
    {
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);
            // The reply wraps the link in a "value" property, and the link must begin with /p1/.
            var answer = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/MyUser/Pbx.GenerateProvLink()", access));
            var text = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.StatusCode == HttpStatusCode.OK, text);
            string link;
            using (var body = JsonDocument.Parse(text))
                link = body.RootElement.GetProperty("value").GetString();
            Assert.StartsWith("/p1/", link);

            // TrimStart drops the leading slash so the path resolves against the client's
            // BaseAddress. A rooted path would replace any path in that base. The version=3 query
            // comes back as ConfigVersion.
            var file = await client.GetAsync(link.TrimStart('/') + "?version=3");
            var xml = await file.Content.ReadAsStringAsync();
            Assert.True(file.StatusCode == HttpStatusCode.OK, xml);
            var root = System.Xml.Linq.XDocument.Parse(xml).Root;
            // Compares extension and version as one tuple. A missing element becomes null through
            // ?. and fails the comparison instead of throwing.
            Assert.Equal((ext.Number, "3"), (root.Element("Extension")?.Value, root.Element("ConfigVersion")?.Value));
            var refresh = root.Element("RefreshToken")?.Value;
            Assert.False(string.IsNullOrEmpty(refresh));
            // the token in the file renews the access
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("connect/token", Form(("grant_type", "refresh_token"), ("refresh_token", refresh)))).StatusCode);
            // the link is used up
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(link.TrimStart('/'))).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Device_file_from_the_provisioning_folder_and_the_sbc_configuration_are_served()
    {
        var ps = PhoneSystem.Root;
        // Read before any change so finally can restore it. A null value means the parameter is
        // deleted again afterwards.
        var folder = ps.GetParameterValue("PROVISIONING_FOLDER");
        // The folder name is "prov67" plus the first ten hex digits of a new GUID, so each run
        // gets its own directory.
        var secret = "prov67" + Guid.NewGuid().ToString("N")[..10];
        // Writes the device file straight into the directory that the provisioning route serves
        // for this secret.
        var dir = Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning", secret);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "fw67.bin"), "firmware 67");
        var sbcs = ManagementConsoleHost.Host.Services.GetRequiredService<_BRIVOLIA.SBC.ISbcService>();
        // The SBC name includes the random secret so it does not clash with one left by another
        // run.
        var sbc = sbcs.Create("sbc67-" + secret, "branch 67", null, null, null, null);
        try
        {
            // Switched inside the try so the finally block restores the original folder even when
            // an assertion fails.
            ps.SetParameter("PROVISIONING_FOLDER", secret);
            using var client = ManagementConsoleHost.Client();
            Assert.Equal("firmware 67", await client.GetStringAsync($"provisioning/{secret}/fw67.bin"));
            // The same file under any other folder name must answer 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("provisioning/wrong67/fw67.bin")).StatusCode);

            var config = await client.GetAsync("sbc/" + sbc.Name);
            Assert.Equal(HttpStatusCode.OK, config.StatusCode);
            // The served configuration must equal, as a string, what GenerateConfig(true) returns
            // for the stored SBC record.
            Assert.Equal(sbcs.Get(sbc.Name).GenerateConfig(true), await config.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("sbc/nosuchsbc67")).StatusCode);
        }
        finally
        {
            Restore(ps, "PROVISIONING_FOLDER", folder);
            sbcs.Delete(sbc.Name);
            // Removes the directory and its file recursively after the parameter and the SBC are
            // gone.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Chat_file_is_uploaded_by_its_sender_and_downloaded_by_token()
    {
        var ps = PhoneSystem.Root;
        // Both chat parameters are saved before anything runs so the finally block can put them
        // back whatever the test changes.
        var chat = (ps.GetParameterValue("CHAT_VERSION"), ps.GetParameterValue("CHAT_IS_ENABLED"));
        try
        {
            // Two chat clients are disposed asynchronously at the end of the scope. Client a sends
            // the file and b.Number receives it.
            await using var a = await Part049.ChatClient.New();
            await using var b = await Part049.ChatClient.New();
            await Part049.ChatSwitch.On(a);
            // The progress notification's FileLink is the token the upload request must use.
            var progress = await a.Request<NotificationChatFileProgress>(new RequestSendChatFile { Name = "note67.txt", Party = b.Number });
            var upload = progress.File.FileLink;
            Assert.False(string.IsNullOrEmpty(upload));

            using var client = ManagementConsoleHost.Client();
            // A new request is built per send because request content and messages cannot be
            // reused.
            HttpRequestMessage Upload(string session) => new(HttpMethod.Post, "MyPhone/uploadchatfile/" + upload)
            {
                Headers = { { "MyPhoneSession", session } },
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes("file of 67")),
            };
            // only the sender's session uploads
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Upload(b.Channel.SessionId))).StatusCode);
            // The sender's session uploads with 200. Repeating the upload on the same token
            // answers 405, so a token accepts only one upload.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Upload(a.Channel.SessionId))).StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.SendAsync(Upload(a.Channel.SessionId))).StatusCode);

            // Looks up the stored file by the upload token to get the recipient's own download
            // link, which must differ from the upload token.
            var file = await MyPhoneServer.Common.ChatFilesManager.GetFileByToken(upload);
            var download = file.GetChatFileFor(b.Channel.SessionId).FileLink;
            Assert.NotEqual(upload, download);
            // The download needs both b's link and b's session id in the query, and it returns the
            // uploaded text unchanged.
            var got = await client.GetAsync($"MyPhone/downloadchatfile/{download}?sessionId={b.Channel.SessionId}");
            Assert.Equal(HttpStatusCode.OK, got.StatusCode);
            Assert.Equal("file of 67", await got.Content.ReadAsStringAsync());
        }
        finally
        {
            Restore(ps, "CHAT_VERSION", chat.Item1);
            Restore(ps, "CHAT_IS_ENABLED", chat.Item2);
        }
    }

    [Fact]
    public async Task Users_notification_sound_is_served_and_client_resources_need_a_session()
    {
        var ext = ManagementConsoleHost.MakeUser(Password);
        // The notification sound lives in a Notifications folder under the extension's resource
        // folder, named by its number.
        var folder = Path.Combine(GenericUtilsNet.PathUtils.GetExtensionResourcePath(), ext.Number);
        Directory.CreateDirectory(Path.Combine(folder, "Notifications"));
        File.WriteAllBytes(Path.Combine(folder, "Notifications", "ring67.mp3"), [1, 2, 3, 67]);
        var root = PhoneSystem.Root.GetParameterValue("CALLRECORDSROOT");
        try
        {
            // If no recordings root exists, a folder under the test app data is used. Restore then
            // deletes the parameter again.
            PhoneSystem.Root.SetParameter("CALLRECORDSROOT", root ?? Path.Combine(TestEnvironment.AppData, "Recordings067"));
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);
            // The sound is served to the signed-in user with its four bytes unchanged. Without a
            // token the same path answers 401.
            var sound = await client.SendAsync(Bearer(HttpMethod.Get, "webclient/api/CurrentUser/notification/ring67.mp3", access));
            Assert.Equal(HttpStatusCode.OK, sound.StatusCode);
            Assert.Equal(new byte[] { 1, 2, 3, 67 }, await sound.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("webclient/api/CurrentUser/notification/ring67.mp3")).StatusCode);

            // a messaging provider's icon and a recording only for a client session
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("MyPhone/providericon?encodedProvider=generic&sessionId=nosession67")).StatusCode);
            // An unknown session id on a client resource route answers 401, not 404.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("MyPhone/downloadRecording/1?sessionId=nosession67")).StatusCode);
            // no live chat on an unknown route
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("MyPhone/config/nosuchroute67")).StatusCode);
        }
        finally
        {
            Restore(PhoneSystem.Root, "CALLRECORDSROOT", root);
            // Deletes the user's resource folder recursively before the user itself.
            Directory.Delete(folder, true);
            ext.Delete();
        }
    }

    [Fact]
    public async Task Call_flow_app_token_is_refused_without_an_enterprise_licence()
    {
        // a call-flow app with call control on and its own secret: the licence (IsEnterprise) refuses it
        var ps = PhoneSystem.Root;
        // The route point number is "67" followed by five digits from 10000 to 99999.
        var app = ps.GetTenant().CreateRoutePoint("67" + Random.Shared.Next(10000, 99999), "");
        ExtensionUtils.DNExtensions.SetProperty(app, XAPI.Extensions.RoutePointProperties.CF_APP_TYPE, XAPI.Models.XRoutePointType.ServicePrincipal);
        ExtensionUtils.DNExtensions.SetProperty(app, XAPI.Extensions.RoutePointProperties.CALL_CONTROL_ENABLED, true);
        // Generate returns the client secret used for the client_credentials request below. Save
        // follows all three property changes.
        var secret = XAPI.Extensions.RoutePointProperties.Generate(app, ps);
        app.Save();
        try
        {
            using var client = ManagementConsoleHost.Client();
            var answer = await client.PostAsync("connect/token", Form(("grant_type", "client_credentials"), ("client_id", app.Number), ("client_secret", secret)));
            // Valid credentials are still refused with 401 because of the licence.
            Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
            // Leaving out client_secret makes the request malformed, and it answers 400 instead of
            // 401.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("connect/token", Form(("grant_type", "client_credentials"), ("client_id", app.Number)))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("callcontrol")).StatusCode);
        }
        finally
        {
            app.Delete();
        }
    }

    [Fact]
    public async Task Call_flow_app_attaches_data_to_its_participant_only_when_every_key_is_public()
    {
        // the call-control service of the program, asked directly (the token for it needs an enterprise licence)
        var ps = PhoneSystem.Root;
        // Resolved from the host's container so the test can call the call-control service
        // directly, without HTTP or a token.
        var service = ManagementConsoleHost.Host.Services.GetRequiredService<ManagementConsoleJS.Services.IExternalCallFlowService>();
        var app = ps.GetTenant().CreateRoutePoint("67" + Random.Shared.Next(10000, 99999), "");
        ExtensionUtils.DNExtensions.SetProperty(app, XAPI.Extensions.RoutePointProperties.CF_APP_TYPE, XAPI.Models.XRoutePointType.ServicePrincipal);
        ExtensionUtils.DNExtensions.SetProperty(app, XAPI.Extensions.RoutePointProperties.CALL_CONTROL_ENABLED, true);
        XAPI.Extensions.RoutePointProperties.Generate(app, ps);
        app.Save();
        // A connection on the app's DN is built by hand with a random CallID and a unique
        // sip_dialog_set_id, then saved so the service can find it.
        var call = new ActiveConnection { CallID = Random.Shared.Next(100000, 999999), CallConnectionID = 1, DN = app, ExternalParty = "15550006701", Status = ConnectionStatus.Connected,
            AttachedData = new() { ["sip_dialog_set_id"] = "dlg67-" + Guid.NewGuid().ToString("N") } };
        call.Save();
        try
        {
            // Polls up to 100 times, 100 ms apart (about 10 s), until GetDNInfo answers 200 for
            // the app. On timeout the loop ends quietly and the assertions below fail.
            for (var i = 0; i < 100 && service.GetDNInfo(app.Number, app.Number).Item1 != (int)HttpStatusCode.OK; i++)
                await Task.Delay(100);
            // Wraps ControlParticipantAsync with the attach_participant_data action. Item1 is the
            // HTTP status as an int.
            Task<(int, ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)> Attach(Dictionary<string, string> data) =>
                service.ControlParticipantAsync(app.Number, app.Number, call.ID, "attach_participant_data", new() { AttachedData = data });

            // A request with only a public key is accepted, and the value is stored on the
            // connection, read back here through GetByID.
            Assert.Equal((int)HttpStatusCode.OK, (await Attach(new() { ["public_note"] = "first" })).Item1);
            Assert.Equal("first", ps.GetByID<ActiveConnection>(call.ID)["public_note"]);
            // one public key does not carry a key of the phone system's own along with it
            Assert.Equal((int)HttpStatusCode.UnprocessableEntity, (await Attach(new() { ["public_note"] = "second", ["directcallctrl"] = "1" })).Item1);
            // The refused mixed request changes nothing: directcallctrl stays absent and
            // public_note still reads "first". The request is all or nothing.
            Assert.Null(ps.GetByID<ActiveConnection>(call.ID)["directcallctrl"]);
            Assert.Equal("first", ps.GetByID<ActiveConnection>(call.ID)["public_note"]);
        }
        finally
        {
            // The connection is deleted before the route point it refers to.
            call.Delete();
            app.Delete();
        }
    }

    [Fact]
    public async Task Webhooks_echo_the_validation_token()
    {
        using var client = ManagementConsoleHost.Client();
        // Both webhook routes answer a validation challenge by returning its value as the plain
        // response body. The POST has no content.
        var m365 = await client.PostAsync("m365/notifications?validationToken=check-67", null);
        Assert.Equal("check-67", await m365.Content.ReadAsStringAsync());
        var hub = await client.GetAsync("sms/twilio/salt?hub.challenge=6767");
        Assert.Equal("6767", await hub.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_in_options_and_brand_without_licence_modules()
    {
        // A separate client with automatic redirects off, so the redirect from assets/img/brand
        // can be read instead of followed.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ManagementConsoleHost.BaseAddress };
        using (var options = JsonDocument.Parse(await client.GetStringAsync("SignIn/options")))
        {
            // Google sign-in must be reported as not allowed.
            Assert.False(Prop(options.RootElement, "IsGoogleSignInAllowed").GetBoolean());
        }
        using (var branding = JsonDocument.Parse(await client.GetStringAsync("SignIn/brandingOptions")))
        {
            // BrandUrl must be a JSON null, not a missing property, because Prop would throw on a
            // missing one.
            Assert.Equal(JsonValueKind.Null, Prop(branding.RootElement, "BrandUrl").ValueKind);
        }
        var brand = await client.GetAsync("assets/img/brand");
        // OriginalString keeps the Location exactly as the host sent it, here a rooted relative
        // path.
        Assert.Equal("/assets/img/logo.png", brand.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Swagger_documents_only_when_enabled()
    {
        var ps = PhoneSystem.Root;
        // Saved outside the try so the finally block can restore the original switch.
        var before = ps.GetParameterValue("ENABLE_SWAGGER");
        using var client = ManagementConsoleHost.Client();
        try
        {
            // With the switch off the document answers 404. Setting it to 1 serves it right away
            // on the same host, with no restart in between.
            ps.SetParameter("ENABLE_SWAGGER", "0");
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("swagger/web/swagger.json")).StatusCode);
            ps.SetParameter("ENABLE_SWAGGER", "1");
            var doc = await client.GetAsync("swagger/web/swagger.json");
            var text = await doc.Content.ReadAsStringAsync();
            Assert.True(doc.StatusCode == HttpStatusCode.OK, text);
            Assert.Contains("webclient/api/Login/GetAccessToken", text);
            // The call-control document is a separate one and must mention the /callcontrol route.
            var callControl = await client.GetAsync("swagger/ccapi/swagger.json");
            Assert.True(callControl.StatusCode == HttpStatusCode.OK, await callControl.Content.ReadAsStringAsync());
            Assert.Contains("/callcontrol", await callControl.Content.ReadAsStringAsync());
            // The xapi document is YAML and must start with an OpenAPI 3.0 header and list the
            // /MyUser path.
            var xapi = await client.GetAsync("xapi/v1/swagger.yaml");
            var yaml = await xapi.Content.ReadAsStringAsync();
            Assert.True(xapi.StatusCode == HttpStatusCode.OK, yaml);
            Assert.StartsWith("openapi: 3.0", yaml);
            Assert.Contains("/MyUser:", yaml);
        }
        finally
        {
            Restore(ps, "ENABLE_SWAGGER", before);
        }
    }

    [Fact]
    public async Task Phonebook_file_imported_to_the_users_own_book_company_import_refused_and_cleared()
    {
        var ps = PhoneSystem.Root;
        var mode = ps.GetParameterValue("MULTICOMPANYMODE");
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            // Single-company mode is set for the run, and the original mode is restored in
            // finally.
            ps.SetParameter("MULTICOMPANYMODE", "0");
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);
            // Builds new multipart content for each send. The CSV has one row whose Mobile column
            // must end up as the entry's PhoneNumber.
            MultipartFormDataContent File() => new() { { new StringContent("FirstName,Mobile\nAnn,5550167\n"), "fileInput", "book.csv" } };

            var own = await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/Phonebook/import", access, File()));
            Assert.True(own.StatusCode == HttpStatusCode.OK, await own.Content.ReadAsStringAsync());
            // Re-reads the extension by ID and expects exactly one phone book entry from the
            // import.
            var entry = Assert.Single(ps.GetByID<Extension>(ext.ID).GetPhoneBookEntries());
            Assert.Equal(("Ann", "5550167"), (entry.FirstName, entry.PhoneNumber));

            // A plain user asking to import into the company phone book gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/Phonebook/import?toCompanyPhonebook=true", access, File()))).StatusCode);

            // Clearing answers 204 and leaves the user's book empty.
            Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/Phonebook/clear", access))).StatusCode);
            Assert.Empty(ps.GetByID<Extension>(ext.ID).GetPhoneBookEntries());
        }
        finally
        {
            Restore(ps, "MULTICOMPANYMODE", mode);
            // ?. and ?? [] let cleanup run when the extension is already gone. It removes entries
            // left when the test failed before the clear step.
            foreach (var e in ps.GetByID<Extension>(ext.ID)?.GetPhoneBookEntries() ?? [])
                e.Delete();
            ext.Delete();
        }
    }

    [Fact]
    public async Task Profile_image_is_set_served_and_removed()
    {
        var ps = PhoneSystem.Root;
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);
            // A fixed image, given in base64, that must come back byte for byte.
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
            var set = await client.SendAsync(Bearer(HttpMethod.Post, "webclient/api/ProfileImage", access,
                new MultipartFormDataContent { { new ByteArrayContent(png), "fileInput", "me.png" } }));
            Assert.True(set.IsSuccessStatusCode, await set.Content.ReadAsStringAsync());
            // ContactImage holds the name the image is served under at user_images/.
            var image = ps.GetByID<Extension>(ext.ID).ContactImage;
            Assert.False(string.IsNullOrEmpty(image));
            Assert.Equal(png, await client.GetByteArrayAsync("user_images/" + image));

            // Deleting the image clears ContactImage, and the old user_images path then answers
            // 404.
            Assert.True((await client.SendAsync(Bearer(HttpMethod.Delete, "webclient/api/ProfileImage", access))).IsSuccessStatusCode);
            Assert.True(string.IsNullOrEmpty(ps.GetByID<Extension>(ext.ID).ContactImage));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("user_images/" + image)).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Size_job_writes_the_used_space_of_the_voicemail_folder()
    {
        var ps = PhoneSystem.Root;
        var (path, used) = (ps.GetParameterValue("VOICEMAILBOX_PATH"), ps.GetParameterValue("VMAIL_USED_SPACE"));
        // A new folder under the test app data, made unique by a GUID, so the expected size
        // depends only on the files written here.
        var folder = Path.Combine(TestEnvironment.AppData, "Voicemail067-" + Guid.NewGuid().ToString("N"));
        // The two files in separate extension subfolders hold 1000 and 234 bytes. The job must sum
        // them across subfolders to 1234.
        Directory.CreateDirectory(Path.Combine(folder, "Extensions", "100"));
        File.WriteAllBytes(Path.Combine(folder, "Extensions", "100", "a.wav"), new byte[1000]);
        Directory.CreateDirectory(Path.Combine(folder, "Extensions", "101"));
        File.WriteAllBytes(Path.Combine(folder, "Extensions", "101", "b.wav"), new byte[234]);
        try
        {
            ps.SetParameter("VOICEMAILBOX_PATH", folder);
            // Fetches the Quartz scheduler from the host's container and runs the job keyed
            // VMAIL_USED_SPACE now. The job runs asynchronously, so the result is polled for up to
            // about 10 s.
            var scheduler = await ManagementConsoleHost.Host.Services.GetRequiredService<Quartz.ISchedulerFactory>().GetScheduler();
            await scheduler.TriggerJob(new Quartz.JobKey("VMAIL_USED_SPACE"));
            for (var i = 0; i < 100 && ps.GetParameterValue("VMAIL_USED_SPACE") != "1234"; i++)
                await Task.Delay(100);
            Assert.Equal("1234", ps.GetParameterValue("VMAIL_USED_SPACE"));
        }
        finally
        {
            Restore(ps, "VOICEMAILBOX_PATH", path);
            Restore(ps, "VMAIL_USED_SPACE", used);
            // Deletes the temporary voicemail tree after both parameters are restored.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Unsubscribe_removes_the_push_record()
    {
        var ps = PhoneSystem.Root;
        var token = "push67-" + Guid.NewGuid().ToString("N");
        // Creates a statistics record in S_PUSH whose instance and destination_address fields
        // match the inst and token that the unsubscribe query sends.
        var record = ps.CreateStatistics("S_PUSH", "67." + token);
        record["instance"] = "inst67";
        record["destination_address"] = token;
        record.Save();
        try
        {
            using var client = ManagementConsoleHost.Client();
            // Unsubscribe answers 200 and removes every record for the token.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"unsubscribe?inst=inst67&token={token}")).StatusCode);
            Assert.DoesNotContain(ps.InitializeStatistics("S_PUSH"), x => x["destination_address"] == token);
        }
        finally
        {
            // Removes any record left behind when unsubscribe did not delete it.
            foreach (var r in ps.InitializeStatistics("S_PUSH").Where(x => x["destination_address"] == token))
                r.Delete();
        }
    }

    [Fact]
    public async Task Unknown_shared_recording_chat_file_and_click_to_talk_name_are_not_found()
    {
        var ps = PhoneSystem.Root;
        var root = ps.GetParameterValue("CALLRECORDSROOT");
        using var client = ManagementConsoleHost.Client();
        try
        {
            // A recordings root is set for the Recording route while it runs, and restored in
            // finally.
            ps.SetParameter("CALLRECORDSROOT", root ?? Path.Combine(TestEnvironment.AppData, "Recordings067"));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("Recording/not-a-key")).StatusCode);
        }
        finally
        {
            Restore(ps, "CALLRECORDSROOT", root);
        }
        // These routes run after the finally block, with the recordings root already restored.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("MyPhone/downloadchatfile/nosuchtoken67")).StatusCode);
        // An unknown single-segment path also answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("nosuchchat67")).StatusCode);
    }

    [Fact]
    public async Task Forgotten_password_mail_carries_a_reset_key_whose_new_password_signs_in()
    {
        var ps = PhoneSystem.Root;
        var names = new[] { "MAIL_SERVER_TYPE", "MLSRVADDR", "MLSRVPORT", "MLFROMADDR", "MAILTEMPLATE_PASSWORDRECOVERY_CUSTOM", "WEB_ROOT_LOCAL_SEC" };
        // Keyed by name so each of the six parameters is restored to its own earlier value, or
        // deleted if it was null.
        var before = names.ToDictionary(n => n, n => ps.GetParameterValue(n));
        var ext = ManagementConsoleHost.MakeUser(Password);
        // A local SMTP receiver whose port becomes MLSRVPORT. It is disposed at the end of the
        // test.
        using var inbox = new Part021.SmtpSink();
        try
        {
            ps.SetParameter("MAIL_SERVER_TYPE", "Custom");
            ps.SetParameter("MLSRVADDR", "127.0.0.1");
            ps.SetParameter("MLSRVPORT", inbox.Port.ToString());
            ps.SetParameter("MLFROMADDR", "pbx@example.com");
            ps.SetParameter("WEB_ROOT_LOCAL_SEC", "https://127.0.0.1:5001/");
            // The custom recovery template puts the recovery link in the body, which is where the
            // key is read from below.
            ps.SetParameter("MAILTEMPLATE_PASSWORDRECOVERY_CUSTOM", "<mail><subject>Reset</subject><body>Open %%RECOVERY_LOCAL_LINK%% now</body></mail>");
            using var client = ManagementConsoleHost.Client();
            // The request names the user by email address and answers 204 with no body.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("Forget", new { Username = ext.EmailAddress })).StatusCode);

            // Waits up to 30 s for the raw message. WaitAsync throws on timeout, which fails the
            // test.
            var data = await inbox.Received.WaitAsync(TimeSpan.FromSeconds(30));
            // Latin1 maps each char of the received text to one byte, so the raw message reaches
            // MimeKit unchanged.
            var mail = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data)));
            Assert.Equal(ext.EmailAddress, mail.To.Mailboxes.Single().Address);
            // Takes the value after key= from the text body, or from the HTML body when there is
            // no text part. With no match, Groups[1].Value is empty and NotEmpty fails.
            var key = System.Text.RegularExpressions.Regex.Match(mail.TextBody ?? mail.HtmlBody, "key=([A-Za-z0-9_-]+)").Groups[1].Value;
            Assert.NotEmpty(key);

            // An unknown key answers 400. The real key answers 204, and the new password then
            // signs in.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("Reset", Form(("Key", "not-a-key"), ("NewPassword", "Newpass-6767")))).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("Reset", Form(("Key", key), ("NewPassword", "Newpass-6767")))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password = "Newpass-6767" })).StatusCode);
        }
        finally
        {
            foreach (var (name, value) in before)
                Restore(ps, name, value);
            ext.Delete();
        }
    }

    [Fact]
    public async Task Administrator_passes_the_admin_policy_but_a_paid_call_is_refused_by_the_licence()
    {
        var ps = PhoneSystem.Root;
        var ext = ManagementConsoleHost.MakeUser(Password);
        try
        {
            // A fresh system may have no root group, so one named __DEFAULT__ is created with six
            // roles, each of whose RightsData names the role.
            var group = ps.RootGroup();
            if (group == null)
            {
                group = ps.GetTenant().CreateGroup("__DEFAULT__",
                    [.. new[] { "system_owners", "system_admins", "group_owners", "managers", "receptionists", "users" }.Select(r => new RoleDescription { Name = r, RightsData = $"<role name=\"{r}\"/>" })]);
                group.Save();
            }
            // Replaces any earlier membership of the user in that group with a system_admins one
            // and keeps memberships in other groups.
            ext.GroupMembership = [.. ext.GroupMembership.Where(m => m.Group?.ID != group.ID), group.CreateGroupMember(ext, "<role name=\"system_admins\"/>")];
            ext.Save();
            using var client = ManagementConsoleHost.Client();
            var (access, _) = await SignIn(client, ext);

            // As an administrator the user may read CrMIntegration with 200. The PATCH with an
            // empty JSON body is refused with 403 because of the licence.
            var read = await client.SendAsync(Bearer(HttpMethod.Get, "xapi/v1/CrmIntegration", access));
            Assert.True(read.StatusCode == HttpStatusCode.OK, await read.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Bearer(HttpMethod.Patch, "xapi/v1/CrmIntegration", access,
                new StringContent("{}", Encoding.UTF8, "application/json")))).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task Gateway_logs_in_to_this_program_and_a_provider_webhook_opens_a_conversation_at_the_extension()
    {
        var gateway = ManagementConsoleHost.Host.Services.GetRequiredService<IGatewayService>();
        // The gateway's channel must point at this host. The loop then waits up to 100 × 200 ms,
        // about 20 s, for the gateway to connect.
        Assert.StartsWith(ManagementConsoleHost.BaseAddress.ToString(), gateway.ChannelUri);
        for (var i = 0; i < 100 && !gateway.IsConnected; i++)
            await Task.Delay(200);
        Assert.True(gateway.IsConnected);

        var ps = PhoneSystem.Root;
        // Chat parameters are saved before the test switches chat on below.
        var chat = (ps.GetParameterValue("CHAT_VERSION"), ps.GetParameterValue("CHAT_IS_ENABLED"));
        var ext = ManagementConsoleHost.MakeUser(Password);
        var provider = ps.CreateVoipProvider();
        provider.Save();
        // The DID is "55567" plus five digits, and the trunk number is "8" plus seven, so runs do
        // not collide.
        var did = "55567" + Random.Shared.Next(10000, 99999);
        var salt = "hook" + Guid.NewGuid().ToString("N");
        var trunk = ps.GetTenant().CreateExternalLine(provider, "8" + Random.Shared.Next(1000000, 9999999));
        trunk.DIDNumbers = did;
        // Turns on messaging on the trunk. The webhook path segment is the random salt, and
        // replies go to the fake provider's messages address.
        trunk.SetProperty("MESSAGING_ENABLED", "1");
        trunk.SetProperty("MESSAGING_PROVIDER_TYPE", "generic");
        trunk.SetProperty("MESSAGING_WEBHOOK", salt);
        using var providerApi = new Part016.OnlineServices();
        trunk.SetProperty("PROVIDER_URL", providerApi.Url + "messages");
        // Stays null until a conversation is found, so finally only deletes database rows that
        // exist.
        int? conversationId = null;
        trunk.Save();
        // The always-open rule sends the line's traffic to the test extension.
        var rule = new ExternalLineRule { Line = trunk, Hours = new Schedule(RuleHoursType.AlwaysOpen) };
        rule.ForwardDestinations.OfficeHoursDestination = new DestinationStruct { To = DestinationType.Extension, Internal = ext };
        rule.Save();
        try
        {
            // the extension, signed in to the client service, answers from there
            ext.AuthPassword = Password;
            // Gives the extension the password the chat client signs in with.
            ext.Save();
            await using var agent = await Part049.ChatClient.Login(ext.Number, Password);
            using var client = ManagementConsoleHost.Client();
            var message = "{\"data\":{\"event_type\":\"message.received\",\"payload\":{\"id\":\"m1\",\"from\":{\"phone_number\":\"+15550001167\"},\"to\":[{\"phone_number\":\"" + did + "\"}],\"text\":\"hello\"}}}";
            // A webhook path with the wrong salt answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("sms/generic/wrong" + salt, new StringContent(message, Encoding.UTF8, "application/json"))).StatusCode);

            ps.SetParameter("CHAT_VERSION", "4");
            ps.SetParameter("CHAT_IS_ENABLED", "1");
            ChatPartyInfo conversation = null;
            // the chat switch reaches the client service through the store's notification
            for (var i = 0; i < 100 && conversation == null; i++)
            {
                // Each attempt posts the webhook again and must get 204. GetContext then asks the
                // gateway for a conversation on this line between the remote number and the DID.
                // Up to 100 tries run 100 ms apart.
                var answer = await client.PostAsync($"sms/generic/{salt}", new StringContent(message, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
                (conversation, _) = await gateway.GetContext(ps.GetByID<ExternalLine>(trunk.ID), "generic", "+15550001167", did, null, true);
                if (conversation == null)
                    await Task.Delay(100);
            }
            Assert.NotNull(conversation);
            // The conversation's parties must include the extension.
            Assert.Contains(ext.Number, conversation.Party);
            conversationId = conversation.IdConversation;

            // the extension's reply goes to the provider at the line's address
            var ack = await agent.Request<ResponseAcknowledge>(new RequestSendChatMessageToConversation { IdConversation = conversationId, Message = "reply 67" });
            Assert.True(ack.Success, ack.ToString());
            // The reply reaches the fake provider as a POST to messages, carrying the text and the
            // remote number.
            var sent = providerApi.WaitFor(r => r.Path == "messages");
            Assert.Equal("POST", sent.Method);
            Assert.Contains("reply 67", sent.Body);
            Assert.Contains("15550001167", sent.Body);
            // and the extension learns that it is on its way
            var status = await agent.WaitFor<NotificationChatMessageStatus, NotificationChatMessageStatus>(n => n.IdConversation == conversationId ? n : null);
            Assert.Equal(ChatDeliveryStatus.SendInProgress, status.RecipientStatus.Delivery);
        }
        finally
        {
            if (conversationId != null)
            {
                // Messages are deleted before their conversation because they refer to it through
                // fkid_chat_conversation. $1 is filled by the single unnamed parameter.
                await using var conn = await ManagementConsoleHost.Host.Services.GetRequiredService<Npgsql.NpgsqlDataSource>().OpenConnectionAsync();
                foreach (var sql in new[] { "delete from chat_message where fkid_chat_conversation=$1", "delete from chat_conversation where id=$1" })
                {
                    await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
                    cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = conversationId.Value });
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            // Chat parameters are restored first. The rule, trunk, provider and extension are then
            // deleted in reverse order of creation.
            Restore(ps, "CHAT_VERSION", chat.Item1);
            Restore(ps, "CHAT_IS_ENABLED", chat.Item2);
            rule.Delete();
            trunk.Delete();
            provider.Delete();
            ext.Delete();
        }
    }
}
