/*
 * Exercises the shared management-console host end to end: website-link click-to-talk endpoints
 * and their per-address throttling, event streams and websockets for visitor sessions, messaging
 * icons, recording downloads and shared links, the used-space and firmware background jobs, and
 * the recordings bulk actions of the xapi. Requests carry a chosen client address through
 * X-Forwarded-For, records and files get random names, and each test puts back the parameters it
 * changed in a finally block through Restore. Work the host does in the background is awaited by
 * polling with short delays up to a bound, and the asserts after each loop report a timeout.
 */
using _BRIVOLIA.ExtensionUtils.ExternalLinks;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Backend.Tests.Part067;

/// <summary>The web-client extras (click-to-talk, event streams, downloads) and the background jobs, against the program's own host.</summary>
[Collection(ManagementConsoleCollection.Name)]
public class ExtrasTests
{
    /// <summary>
    /// Shorthand for the phone system root, whose parameters and records every test here reads and
    /// changes.
    /// </summary>
    static IPhoneSystem Ps => PhoneSystem.Root;

    /// <summary>
    /// Sets X-Forwarded-For so the host counts the request under the given address; the method
    /// defaults to GET.
    /// </summary>
    static HttpRequestMessage From(string ip, string url, HttpMethod method = null) =>
        new(method ?? HttpMethod.Get, url) { Headers = { { "X-Forwarded-For", ip } } };

    // the throttlers count by address alone, across endpoints: a wide range keeps tests (here and 049's) from sharing one
    static string Ip() => $"198.18.{Random.Shared.Next(0, 256)}.{Random.Shared.Next(1, 255)}";

    /// <summary>
    /// Puts back a value saved before the test, or deletes the parameter when the saved value was
    /// null, so a test leaves no new parameter behind; a parameter already gone is left alone.
    /// </summary>
    static void Restore(string name, string value)
    {
        if (value != null)
            Ps.SetParameter(name, value);
        else
            Ps.GetParameterByName(name)?.Delete();
    }

    /// <summary>A website link (S_WEBSITELINK record) to the extension; its key is also its route.</summary>
    static Statistics Link(string dn, string cors = null)
    {
        // The key is "c2c67" plus eight random digits, e.g. c2c6712345678, and the tests also use
        // it as the URL path of the link.
        var record = Ps.CreateStatistics("S_WEBSITELINK", "c2c67" + Random.Shared.Next(10000000, 99999999));
        record["pv_dn"] = dn;
        record["pv_name"] = "Site 67";
        // Origins go in as one comma-separated string, as the CORS test passes them.
        if (cors != null)
            record["pv_cors"] = cors;
        // Saved before returning, so the host can find the link by its key.
        record.Save();
        return record;
    }

    [Fact]
    public async Task Website_link_gives_click_to_talk_info_configuration_redirect_and_a_visitor_session()
    {
        var ext = ManagementConsoleHost.MakeUser("Extras-pw67");
        var link = Link(ext.Number);
        try
        {
            // Redirects are not followed, so the 302 answer of the bare link key can be checked
            // itself.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = ManagementConsoleHost.BaseAddress };
            var ip = Ip();
            // A link to a plain extension reports the display name "Web User" and isQueue false.
            using (var info = JsonDocument.Parse(await (await client.SendAsync(From(ip, "MyPhone/c2cinfo?c2cid=" + link.Key))).Content.ReadAsStringAsync()))
            {
                Assert.Equal("Web User", info.RootElement.GetProperty("name").GetString());
                Assert.False(info.RootElement.GetProperty("isQueue").GetBoolean());
            }
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(From(ip, "MyPhone/c2cinfo?c2cid=nosuchlink67"))).StatusCode);

            var config = await client.SendAsync(From(ip, "MyPhone/config/" + link.Key));
            var text = await config.Content.ReadAsStringAsync();
            // The body goes into the failure message, so a refused request shows why.
            Assert.True(config.StatusCode == HttpStatusCode.OK, text);
            Assert.Contains($"\"Link\":\"{link.Key}\"", text);

            // Sent without X-Forwarded-For; the bare key redirects to the web client page with the
            // key as the fragment.
            var redirect = await client.GetAsync(link.Key);
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Equal("/callus/#" + link.Key, redirect.Headers.Location?.OriginalString);

            // Display name and e-mail open a visitor session whose answer carries a sessionId and
            // a reusable token.
            var login = await client.SendAsync(From(ip, $"MyPhone/c2clogin?c2cid={link.Key}&displayname=Visitor67&email=v67@example.com"));
            text = await login.Content.ReadAsStringAsync();
            Assert.True(login.StatusCode == HttpStatusCode.OK, text);
            string token;
            using (var session = JsonDocument.Parse(text))
            {
                Assert.False(string.IsNullOrEmpty(session.RootElement.GetProperty("sessionId").GetString()));
                token = session.RootElement.GetProperty("token").GetString();
            }
            // the visitor's token opens the next session; a forged one is refused
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(From(Ip(), $"MyPhone/c2clogin?c2cid={link.Key}&token={Uri.EscapeDataString(token)}"))).StatusCode);
            // Each follow-up login uses a new address, so its answer does not depend on the first
            // address's request count.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(From(Ip(), $"MyPhone/c2clogin?c2cid={link.Key}&token=forged67"))).StatusCode);
            // A malformed e-mail is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(From(Ip(), $"MyPhone/c2clogin?c2cid={link.Key}&email=not-a-mail"))).StatusCode);
        }
        finally
        {
            // The link goes first, then the extension it points to.
            link.Delete();
            ext.Delete();
        }
    }

    [Fact]
    public async Task Click_to_call_requests_are_throttled_per_address()
    {
        var ip = Ip();
        using var client = ManagementConsoleHost.Client();
        // The limit comes from the system setting: with a limit of 10, the first ten requests
        // reach the handler and get 404 and the eleventh gets 429. All of them are assumed to fall
        // within one period.
        var limit = Ps.GetC2cMaxRequestPerPeriod();
        for (var i = 0; i < limit; i++)
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(From(ip, "MyPhone/c2cinfo?c2cid=nosuchlink67"))).StatusCode);
        Assert.Equal((HttpStatusCode)429, (await client.SendAsync(From(ip, "MyPhone/c2cinfo?c2cid=nosuchlink67"))).StatusCode);
        // The config route from the same address is refused too, so the count is shared across the
        // click-to-call endpoints.
        Assert.Equal((HttpStatusCode)429, (await client.SendAsync(From(ip, "MyPhone/config/nosuchlink67"))).StatusCode);
        // another address is not held back
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(From(Ip(), "MyPhone/c2cinfo?c2cid=nosuchlink67"))).StatusCode);
    }

    [Fact]
    public async Task Password_reset_is_throttled_after_five_tries_from_one_address()
    {
        var ip = Ip();
        using var client = ManagementConsoleHost.Client();
        // A new message per call because HttpClient refuses to send one HttpRequestMessage twice;
        // the key is not a real reset key, so each try gets 400 until the limit.
        HttpRequestMessage Reset()
        {
            var request = From(ip, "Reset", HttpMethod.Post);
            request.Content = new FormUrlEncodedContent([new("Key", "not-a-key"), new("NewPassword", "Newpass-6767")]);
            return request;
        }
        // Five refused tries pass, and the sixth from the same address gets 429.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(Reset())).StatusCode);
        Assert.Equal((HttpStatusCode)429, (await client.SendAsync(Reset())).StatusCode);
    }

    /// <summary>
    /// The answer to a login=true request is read for a pass next to the sessionId; the stream and
    /// websocket routes take both as query values.
    /// </summary>
    async Task<(string SessionId, string Pass)> VisitorSession(HttpClient client, Statistics link)
    {
        var login = await client.SendAsync(From(Ip(), $"MyPhone/c2clogin?c2cid={link.Key}&login=true&displayname=Visitor67"));
        var text = await login.Content.ReadAsStringAsync();
        Assert.True(login.StatusCode == HttpStatusCode.OK, text);
        using var session = JsonDocument.Parse(text);
        return (session.RootElement.GetProperty("sessionId").GetString(), session.RootElement.GetProperty("pass").GetString());
    }

    [Fact]
    public async Task Event_stream_and_websocket_start_for_a_session_and_refuse_a_wrong_pass()
    {
        var ext = ManagementConsoleHost.MakeUser("Extras-pw67");
        var link = Link(ext.Number);
        try
        {
            using var client = ManagementConsoleHost.Client();
            client.Timeout = TimeSpan.FromSeconds(30);
            var (sessionId, pass) = await VisitorSession(client, link);

            // each stream on a connection of its own
            using (var streams = ManagementConsoleHost.Client())
            using (var wrong = await streams.GetAsync($"MyPhone/a.MyPhoneAsyncHandler?sessionId={sessionId}&pass=wrong67", HttpCompletionOption.ResponseHeadersRead))
                Assert.Equal("NOT AUTH", await new StreamReader(await wrong.Content.ReadAsStreamAsync()).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)));

            // the wrong pass leaves the session to its owner, whose stream still starts
            using (var streams = ManagementConsoleHost.Client())
            using (var stream = await streams.GetAsync($"MyPhone/a.MyPhoneAsyncHandler?sessionId={sessionId}&pass={pass}&eventsource=true", HttpCompletionOption.ResponseHeadersRead))
            {
                // With eventsource=true the answer comes as text/event-stream.
                Assert.Equal("text/event-stream", stream.Content.Headers.ContentType?.MediaType);
                using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
                // The response was requested with ResponseHeadersRead, so it returned once the
                // headers arrived and this line is read while the stream stays open; WaitAsync
                // fails the read after 15 seconds instead of hanging.
                var first = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15));
                Assert.Equal("data: START", first);
            }

            (sessionId, pass) = await VisitorSession(client, link);
            using var socket = new ClientWebSocket();
            // Same host and port as the HTTP base address but with the ws scheme; sessionId and
            // pass travel in the query.
            var ws = new UriBuilder(ManagementConsoleHost.BaseAddress) { Scheme = "ws", Path = "ws/notifications", Query = $"sessionId={sessionId}&pass={pass}" }.Uri;
            // Each CancellationTokenSource(15000) cancels its own step after 15 seconds.
            await socket.ConnectAsync(ws, new CancellationTokenSource(15000).Token);
            var buffer = new byte[1024];
            // The 1024-byte buffer only has to hold the first message, START.
            var got = await socket.ReceiveAsync(buffer, new CancellationTokenSource(15000).Token);
            Assert.Equal("START", Encoding.UTF8.GetString(buffer, 0, got.Count));
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(15000).Token);
            // a plain request to the websocket route
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"ws/notifications?sessionId={sessionId}&pass={pass}")).StatusCode);
        }
        finally
        {
            link.Delete();
            ext.Delete();
        }
    }

    [Fact]
    public async Task Website_link_origins_are_allowed_by_cors_also_beside_a_link_without_origins()
    {
        var ext = ManagementConsoleHost.MakeUser("Extras-pw67");
        // a scheduled conference's audio link (049) has no origins
        var audio = Link("*67");
        // A random host name keeps this origin distinct from any other link's.
        var site = "https://site" + Random.Shared.Next(1000, 9999) + ".example";
        // Two allowed origins for the same link.
        var link = Link(ext.Number, site + ",https://other67.example");
        try
        {
            using var client = ManagementConsoleHost.Client();
            // Returns the Access-Control-Allow-Origin value sent back for the origin, or null when
            // the header is missing.
            async Task<string> Allowed(string origin)
            {
                var request = From(Ip(), "MyPhone/c2cinfo?c2cid=" + link.Key);
                request.Headers.Add("Origin", origin);
                var answer = await client.SendAsync(request);
                return answer.Headers.TryGetValues("Access-Control-Allow-Origin", out var v) ? v.Single() : null;
            }
            // A listed origin is echoed back; an unlisted one gets no header at all, even with the
            // origin-less audio link present.
            Assert.Equal(site, await Allowed(site));
            Assert.Null(await Allowed("https://elsewhere67.example"));
        }
        finally
        {
            link.Delete();
            audio.Delete();
            ext.Delete();
        }
    }

    [Fact]
    public async Task Messaging_provider_icon_is_served_to_a_client_session()
    {
        // A unique provider tag, e.g. "prov67" followed by eight hex digits.
        var tag = "prov67" + Guid.NewGuid().ToString("N")[..8];
        var folder = Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "messaging");
        Directory.CreateDirectory(folder);
        var template = Path.Combine(folder, tag + ".xml");
        // The icon's text is its whole content, so the download can be compared; the template
        // names the icon in its image element and carries the tag as ProviderType.
        File.WriteAllText(Path.Combine(folder, tag + ".png"), "icon " + tag);
        File.WriteAllText(template, $"<template><header><name>{tag}</name><type>messaging-template</type><description>ZZ</description><image>{tag}.png</image></header>"
            + $"<data><sms><field name=\"ProviderType\">{tag}</field></sms></data></template>");
        try
        {
            // A signed-in chat client, whose session id the icon route takes.
            await using var user = await Part049.ChatClient.New();
            using var client = ManagementConsoleHost.Client();
            var url = $"MyPhone/providericon?encodedProvider={tag}&sessionId={user.Channel.SessionId}";
            var icon = await client.GetAsync(url);
            // Up to 50 retries 100 ms apart, about five seconds, while the answer is still 404
            // after the files were just written.
            for (var i = 0; i < 50 && icon.StatusCode == HttpStatusCode.NotFound; i++)
            {
                await Task.Delay(100);
                icon = await client.GetAsync(url);
            }
            Assert.Equal(HttpStatusCode.OK, icon.StatusCode);
            Assert.Equal("icon " + tag, await icon.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"MyPhone/providericon?encodedProvider=none{tag}&sessionId={user.Channel.SessionId}")).StatusCode);
        }
        finally
        {
            // Only the two files are removed; the messaging folder stays.
            File.Delete(template);
            File.Delete(Path.Combine(folder, tag + ".png"));
        }
    }

    [Fact]
    public async Task Recording_is_downloaded_by_its_participant_and_by_a_shared_link()
    {
        // Saved so the finally can put it back.
        var root = Ps.GetParameterValue("CALLRECORDSROOT");
        var env = new Part003.RecordingsEnv();
        try
        {
            await using var user = await Part049.ChatClient.New(e => e.SetMyPhoneShowRecordings(true));
            await using var other = await Part049.ChatClient.New(e => e.SetMyPhoneShowRecordings(true));
            var url = $"67/{Guid.NewGuid():N}.wav";
            // A recording whose file holds Bytes(67) and whose parties include the user's number
            // but not the other client's.
            var id = await env.AddRecording(url, 1, 0, Part003.RecordingsEnv.Bytes(67),
                Part003.RecordingsEnv.Party(true, user.Number, did: user.Number), Part003.RecordingsEnv.Party(false, "5550167"));
            // Passed null bytes, so the row has no file behind it.
            var missing = await env.AddRecording($"67/{Guid.NewGuid():N}.wav", 2, 0, null, Part003.RecordingsEnv.Party(true, user.Number, did: user.Number));
            using var client = ManagementConsoleHost.Client();

            // The participant's own session downloads the file as audio/wav with the exact bytes.
            var wav = await client.GetAsync($"MyPhone/downloadRecording/{id}?sessionId={user.Channel.SessionId}");
            Assert.Equal(HttpStatusCode.OK, wav.StatusCode);
            Assert.Equal("audio/wav", wav.Content.Headers.ContentType?.MediaType);
            Assert.Equal(Part003.RecordingsEnv.Bytes(67), await wav.Content.ReadAsByteArrayAsync());
            // not a participant of it; a row without its file
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"MyPhone/downloadRecording/{id}?sessionId={other.Channel.SessionId}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"MyPhone/downloadRecording/{missing}?sessionId={user.Channel.SessionId}")).StatusCode);

            var links = ManagementConsoleHost.Host.Services.GetRequiredService<IRecordingExternalLinkService>();
            // A token valid for one day from the link service opens Recording/{token} without any
            // session; a token for a file that does not exist gives 404.
            var shared = await client.SendAsync(From(Ip(), "Recording/" + links.GetTokenFromFile(url, TimeSpan.FromDays(1))));
            Assert.Equal(HttpStatusCode.OK, shared.StatusCode);
            Assert.Equal(Part003.RecordingsEnv.Bytes(67), await shared.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(From(Ip(), "Recording/" + links.GetTokenFromFile("67/none.wav", TimeSpan.FromDays(1))))).StatusCode);
        }
        finally
        {
            env.Dispose();
            Restore("CALLRECORDSROOT", root);
        }
    }

    /// <summary>Changes the parameter twice (an existing parameter's change is what the used-space service hears).</summary>
    static void Touch(string name)
    {
        Ps.SetParameter(name, Guid.NewGuid().ToString("N"));
        Ps.SetParameter(name, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Polls up to 150 times 100 ms apart, about 15 seconds, while the value still equals from, and
    /// returns the last value either way, so a timeout shows up in the caller's assert as the
    /// unchanged value.
    /// </summary>
    static async Task<string> Changed(string name, string from)
    {
        for (var i = 0; i < 150 && Ps.GetParameterValue(name) == from; i++)
            await Task.Delay(100);
        return Ps.GetParameterValue(name);
    }

    [Fact]
    public async Task Used_space_triggers_run_the_size_jobs_of_recordings_chats_and_logs()
    {
        // Every parameter the test touches, saved for the finally.
        var names = new[] { "CALLRECORDSROOT", "RECORDINGS_USED_SPACE", "CHATS_USED_SPACE", "LOGS_USED_SPACE", "RECORDINGS_USED_SPACE_TRIGGER", "CHATS_USED_SPACE_TRIGGER", "LOGS_USED_SPACE_TRIGGER" };
        var before = names.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        var id = "size67-" + Guid.NewGuid().ToString("N");
        var recordings = Path.Combine(TestEnvironment.AppData, id);
        Directory.CreateDirectory(Path.Combine(recordings, "100"));
        File.WriteAllBytes(Path.Combine(recordings, "100", "a.wav"), new byte[1000]);
        // 1,000 bytes in a subfolder plus 234 at the top give the expected 1234, so the recordings
        // size counts nested folders too.
        File.WriteAllBytes(Path.Combine(recordings, "b.wav"), new byte[234]);
        var chats = Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Chat", id);
        var logs = Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Logs", id);
        foreach (var folder in new[] { chats, logs })
        {
            Directory.CreateDirectory(folder);
            // 50,000 bytes each; chats and logs are checked only as a lower bound, so other files
            // already there do not break the test.
            File.WriteAllBytes(Path.Combine(folder, "x.bin"), new byte[50_000]);
        }
        try
        {
            // Reads Host so it is in place before the parameters below change.
            _ = ManagementConsoleHost.Host;
            // The recordings size is expected from this folder.
            Ps.SetParameter("CALLRECORDSROOT", recordings);
            foreach (var name in new[] { "RECORDINGS_USED_SPACE", "CHATS_USED_SPACE", "LOGS_USED_SPACE" })
            {
                // "-1" marks the value as not yet computed, so Changed waits until a job writes
                // something else; then the trigger is changed.
                Ps.SetParameter(name, "-1");
                Touch(name + "_TRIGGER");
            }
            Assert.Equal("1234", await Changed("RECORDINGS_USED_SPACE", "-1"));
            Assert.True(ulong.Parse(await Changed("CHATS_USED_SPACE", "-1")) >= 50_000);
            Assert.True(ulong.Parse(await Changed("LOGS_USED_SPACE", "-1")) >= 50_000);
        }
        finally
        {
            foreach (var (name, value) in before)
                Restore(name, value);
            foreach (var folder in new[] { recordings, chats, logs })
                Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Firmware_cleanup_job_removes_unused_firmware_files_when_enabled()
    {
        var names = new[] { "PROVISIONING_FOLDER", "FIRMWARE_AUTO_CLEANUP" };
        var before = names.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        var secret = "fw67" + Guid.NewGuid().ToString("N")[..10];
        // Scans every group for the Quartz job whose type is named FirmwareCleanup; if several
        // match, the last one found is kept, and none fails the NotNull check.
        var scheduler = await ManagementConsoleHost.Host.Services.GetRequiredService<Quartz.ISchedulerFactory>().GetScheduler();
        var keys = await scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<Quartz.JobKey>.AnyGroup());
        Quartz.JobKey job = null;
        foreach (var key in keys)
            if ((await scheduler.GetJobDetail(key))?.JobType.Name == "FirmwareCleanup")
                job = key;
        Assert.NotNull(job);
        try
        {
            // A random value is set before the provisioning path is read below, and the finally
            // deletes whatever path is read there.
            Ps.SetParameter("PROVISIONING_FOLDER", secret);
            var vendor = Path.Combine(Ps.GetProvisioningPath(), "firmware", "acme67");
            Directory.CreateDirectory(vendor);
            // old.bin is expected to go and settings.xml to stay.
            File.WriteAllText(Path.Combine(vendor, "old.bin"), "old");
            File.WriteAllText(Path.Combine(vendor, "settings.xml"), "<x/>");
            // Cleanup is switched on before the job is triggered.
            Ps.SetParameter("FIRMWARE_AUTO_CLEANUP", "1");
            // TriggerJob runs the job now instead of waiting for its schedule.
            await scheduler.TriggerJob(job);
            for (var i = 0; i < 100 && File.Exists(Path.Combine(vendor, "old.bin")); i++)
                await Task.Delay(100);
            Assert.False(File.Exists(Path.Combine(vendor, "old.bin")));
            Assert.True(File.Exists(Path.Combine(vendor, "settings.xml")));
        }
        finally
        {
            // Read before the parameters are restored, so it still names the folder the test used.
            var path = Ps.GetProvisioningPath();
            foreach (var (name, value) in before)
                Restore(name, value);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }

    /// <summary>Makes the user a system owner (role GlobalAdmin, which the recordings API asks) and signs it in.</summary>
    static async Task<string> OwnerToken(HttpClient client, Extension owner)
    {
        // When there is no root group, one named __DEFAULT__ is created with six roles, each with
        // a role element of its own name as RightsData.
        var group = Ps.RootGroup();
        if (group == null)
        {
            group = Ps.GetTenant().CreateGroup("__DEFAULT__",
                [.. new[] { "system_owners", "system_admins", "group_owners", "managers", "receptionists", "users" }.Select(r => new RoleDescription { Name = r, RightsData = $"<role name=\"{r}\"/>" })]);
            group.Save();
        }
        // Drops any existing membership in that group and adds one as system_owners, keeping the
        // user's other memberships.
        owner.GroupMembership = [.. owner.GroupMembership.Where(m => m.Group?.ID != group.ID), group.CreateGroupMember(owner, "<role name=\"system_owners\"/>")];
        owner.Save();
        // Signs in with the password given to MakeUser; the answer's Token property is matched
        // ignoring case, and its access_token is returned.
        var signIn = await client.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = owner.Number, Password = "Extras-pw67" });
        using var body = JsonDocument.Parse(await signIn.Content.ReadAsStringAsync());
        return body.RootElement.EnumerateObject().First(p => p.Name.Equals("Token", StringComparison.OrdinalIgnoreCase)).Value.GetProperty("access_token").GetString();
    }

    /// <summary>
    /// The parameters the archive tests change, saved before and restored after each test.
    /// </summary>
    static readonly string[] ArchiveSettings = ["CALLRECORDSROOT", GenericUtilsNet.ParameterDefinitions.RemoteStorage.Name, "REC_REMOTE_ENABLE", "REC_REMOTE_FOLDER"];

    /// <summary>Recording archiving on (REC remote storage): the FTP server's folder archive/Rec.</summary>
    static void ArchiveOnFtp(Part015.FtpServerFixture ftp)
    {
        // The archive folder is created on the FTP root, storage is pointed at it, and the REC
        // subsystem is enabled with folder Rec, so a recording at url is expected at
        // archive/Rec/url on the server.
        Directory.CreateDirectory(Path.Combine(ftp.Root, "archive"));
        new _BRIVOLIA.Filesystem.LocationSettings
        {
            FileSystemType = _BRIVOLIA.Filesystem.FileSystemType.Ftp, FtpPath = ftp.Url("archive"),
            FtpUser = Part015.FtpServerFixture.User, FtpPassword = Part015.FtpServerFixture.Password
        }.Write(Ps);
        _BRIVOLIA.Filesystem.RemoteStorageService.SetEnabled(Ps, _BRIVOLIA.Filesystem.RemoteStorageSubsystem.REC, true, null);
        _BRIVOLIA.Filesystem.RemoteStorageService.SetFolder(Ps, _BRIVOLIA.Filesystem.RemoteStorageSubsystem.REC, "Rec", null);
    }

    [Fact]
    public async Task Bulk_archive_from_the_recordings_api_moves_the_chosen_recording_to_the_archive_storage()
    {
        var before = ArchiveSettings.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        using var ftp = new Part015.FtpServerFixture();
        var env = new Part003.RecordingsEnv();
        var owner = ManagementConsoleHost.MakeUser("Extras-pw67");
        try
        {
            ArchiveOnFtp(ftp);
            var url = $"67/{Guid.NewGuid():N}.wav";
            var id = await env.AddRecording(url, 3, 0, Part003.RecordingsEnv.Bytes(671), Part003.RecordingsEnv.Party(true, "100"));

            using var client = ManagementConsoleHost.Client();
            var token = await OwnerToken(client, owner);
            // Archives only the listed id and expects 204 No Content.
            var archive = new HttpRequestMessage(HttpMethod.Post, "xapi/v1/Recordings/Pbx.BulkRecordingsArchive") { Content = JsonContent.Create(new { ids = new[] { id } }) };
            archive.Headers.Authorization = new("Bearer", token);
            var answer = await client.SendAsync(archive);
            Assert.True(answer.StatusCode == HttpStatusCode.NoContent, await answer.Content.ReadAsStringAsync());

            var moved = Path.Combine(ftp.Root, "archive", "Rec", url);
            // Waits up to ten seconds for the row's Archived flag; the row must exist, hence the
            // null-forgiving operator.
            for (var i = 0; i < 100 && !(await env.Row(id))!.Value.Archived; i++)
                await Task.Delay(100);
            Assert.True((await env.Row(id))!.Value.Archived);
            Assert.Equal(Part003.RecordingsEnv.Bytes(671), File.ReadAllBytes(moved));
            // The local copy is gone after the move.
            Assert.False(File.Exists(Path.Combine(env.Folder, url)));
        }
        finally
        {
            owner.Delete();
            env.Dispose();
            foreach (var (name, value) in before)
                Restore(name, value);
        }
    }

    // The purge and archive-all actions work on every recording of the database (the tests run one at a time); each test checks its own rows.
    static async Task<HttpResponseMessage> RecordingsAction(HttpClient client, string token, string action) =>
        await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "xapi/v1/Recordings/Pbx." + action) { Headers = { Authorization = new("Bearer", token) } });

    /// <summary>
    /// Up to 100 checks 100 ms apart, about ten seconds; it returns without failing, so callers
    /// assert afterwards.
    /// </summary>
    static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++)
            await Task.Delay(100);
    }

    /// <summary>The count written by the bulk job's audit row for the signed-in user (the row is written in the background).</summary>
    static async Task<int> AuditedCount(Extension owner, string objectName)
    {
        // Polls up to 50 times, waiting 100 ms after each miss, for a Delete-type audit row on
        // recordings with the given object name whose user name starts with the extension number
        // and a space; new_data is parsed as the count, and 0 means no row appeared.
        var dataSource = ManagementConsoleHost.Host.Services.GetRequiredService<Npgsql.NpgsqlDataSource>();
        for (var i = 0; i < 50; i++, await Task.Delay(100))
        {
            await using var cmd = dataSource.CreateCommand("select new_data from audit_log where user_name like $1 and object_type=$2 and object_name=$3 and action=$4");
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = owner.Number + " %" });
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (int)CfgItemType.RECORDING });
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = objectName });
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (int)_BRIVOLIA.AuditLog.AuditActionType.Delete });
            if (await cmd.ExecuteScalarAsync() is string data)
                return int.Parse(data);
        }
        return 0;
    }

    static async Task DropAudit(Extension owner)
    {
        // Removes every audit row with that same user-name prefix, so the test leaves none behind.
        await using var cmd = ManagementConsoleHost.Host.Services.GetRequiredService<Npgsql.NpgsqlDataSource>().CreateCommand("delete from audit_log where user_name like $1");
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = owner.Number + " %" });
        await cmd.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Purge_local_from_the_recordings_api_deletes_local_recordings_with_their_files_keeps_archived_ones_and_audits()
    {
        var root = Ps.GetParameterValue("CALLRECORDSROOT");
        var env = new Part003.RecordingsEnv();
        var owner = ManagementConsoleHost.MakeUser("Extras-pw67");
        try
        {
            var urls = new[] { $"67/{Guid.NewGuid():N}.wav", $"67/{Guid.NewGuid():N}.wav" };
            // Two local recordings, each with a file.
            var ids = new[] { await env.AddRecording(urls[0], 1, 0, Part003.RecordingsEnv.Bytes(1)), await env.AddRecording(urls[1], 2, 0, Part003.RecordingsEnv.Bytes(2)) };
            var archived = await env.AddRecording($"67/{Guid.NewGuid():N}.wav", 3);
            // Flags the third as archived, with archived_url equal to its recording_url, so
            // PurgeLocal has to keep it.
            await using (var cmd = env.Db.CreateCommand("update recordings set archived=true, archived_url=recording_url where id_recording=$1"))
            {
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = archived });
                await cmd.ExecuteNonQueryAsync();
            }
            using var client = ManagementConsoleHost.Client();
            var token = await OwnerToken(client, owner);

            Assert.True((await RecordingsAction(client, token, "PurgeLocal")).IsSuccessStatusCode);
            await Until(async () => await env.Row(ids[0]) == null && await env.Row(ids[1]) == null);
            Assert.Null(await env.Row(ids[0]));
            Assert.Null(await env.Row(ids[1]));
            Assert.All(urls, url => Assert.False(File.Exists(Path.Combine(env.Folder, url))));
            Assert.NotNull(await env.Row(archived));
            // Only a lower bound, since PurgeLocal works on every local recording in the database.
            Assert.True(await AuditedCount(owner, "Local") >= 2);
        }
        finally
        {
            // Runs before the owner is deleted, while the number it matches still belongs to this
            // test.
            await DropAudit(owner);
            owner.Delete();
            env.Dispose();
            Restore("CALLRECORDSROOT", root);
        }
    }

    [Fact]
    public async Task Archive_all_moves_local_recordings_to_the_archive_storage_and_purge_archive_deletes_them_there()
    {
        var before = ArchiveSettings.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        using var ftp = new Part015.FtpServerFixture();
        var env = new Part003.RecordingsEnv();
        var owner = ManagementConsoleHost.MakeUser("Extras-pw67");
        try
        {
            ArchiveOnFtp(ftp);
            var urls = new[] { $"67/{Guid.NewGuid():N}.wav", $"67/{Guid.NewGuid():N}.wav" };
            var ids = new[] { await env.AddRecording(urls[0], 1, 0, Part003.RecordingsEnv.Bytes(3)), await env.AddRecording(urls[1], 2, 0, Part003.RecordingsEnv.Bytes(4)) };
            using var client = ManagementConsoleHost.Client();
            var token = await OwnerToken(client, owner);

            // Archive moves every local recording; only this test's two are checked.
            Assert.True((await RecordingsAction(client, token, "Archive")).IsSuccessStatusCode);
            await Until(async () => (await env.Row(ids[0]))!.Value.Archived && (await env.Row(ids[1]))!.Value.Archived);
            Assert.True((await env.Row(ids[0]))!.Value.Archived);
            Assert.True((await env.Row(ids[1]))!.Value.Archived);
            Assert.Equal(Part003.RecordingsEnv.Bytes(3), File.ReadAllBytes(Path.Combine(ftp.Root, "archive", "Rec", urls[0])));
            Assert.Equal(Part003.RecordingsEnv.Bytes(4), File.ReadAllBytes(Path.Combine(ftp.Root, "archive", "Rec", urls[1])));
            Assert.All(urls, url => Assert.False(File.Exists(Path.Combine(env.Folder, url))));
            Assert.True(await AuditedCount(owner, "Move to Archive") >= 2);

            // PurgeArchive then deletes the archived rows and their files on the FTP storage.
            Assert.True((await RecordingsAction(client, token, "PurgeArchive")).IsSuccessStatusCode);
            await Until(async () => await env.Row(ids[0]) == null && await env.Row(ids[1]) == null);
            Assert.Null(await env.Row(ids[0]));
            Assert.Null(await env.Row(ids[1]));
            Assert.All(urls, url => Assert.False(File.Exists(Path.Combine(ftp.Root, "archive", "Rec", url))));
            Assert.True(await AuditedCount(owner, "Archive") >= 2);
        }
        finally
        {
            await DropAudit(owner);
            owner.Delete();
            env.Dispose();
            foreach (var (name, value) in before)
                Restore(name, value);
        }
    }
}
