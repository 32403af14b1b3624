/*
 * Covers the ways a client logs in to the server. These are password login and logout through the
 * client library, and refusals for a wrong password, for a user with two-factor enabled, and when
 * nothing listens on the port. Other tests cover a token login that takes its session key from the
 * web client's HTTP API, and the blocking of an address after repeated failed logins. The token
 * test and the blocking test undo the users, parameters and black-list entries they create in
 * finally blocks.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using ExtensionUtils;
using ManagementConsoleJS.MyPhone;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhoneServer.Http;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class LoginTests
{
    [Fact]
    public async Task PasswordLoginGivesLoginInfoWithTheFreeLicenceAndLogoutEndsIt()
    {
        var number = Users.Make("password1");
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var info = await channel.LoginAsync(number, "password1");
        Assert.True(channel.IsAuthenticated, info?.ValidationMessage);
        // the licence server stand-in refuses: the free licence type
        Assert.Equal(2, channel.LicenseType);
        Assert.True(await channel.LogoutAsync());
        Assert.False(channel.IsAuthenticated);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var number = Users.Make("password2");
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var info = await channel.LoginAsync(number, "not-the-password");
        // A refused login returns null login info and leaves the channel unauthenticated.
        Assert.Null(info);
        Assert.False(channel.IsAuthenticated);
    }

    [Fact]
    public async Task PasswordLoginOfAUserWithTwoFactorIsRefused()
    {
        // The callback turns on two-factor for the new user, so the correct password alone must
        // not authenticate.
        var number = Users.Make("password4", ext => ext.Set2FAEnabled(true));
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var info = await channel.LoginAsync(number, "password4");
        Assert.False(channel.IsAuthenticated, info?.ValidationMessage);
    }

    [Fact]
    public async Task NothingListeningFailsTheLoginAndRaisesError()
    {
        // Binding port 0 lets the operating system pick a free port. Stopping the listener then
        // leaves nothing answering on that port when the channel tries to connect.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, new Uri($"http://127.0.0.1:{port}/MyPhone/MPWebService.asmx"), "Backend.Tests", false);
        var errors = 0;
        // The count uses Interlocked because the Error event may be raised on another thread than
        // the test's.
        channel.Error += (_, _) => Interlocked.Increment(ref errors);
        Assert.Null(await channel.LoginAsync("49999", "x"));
        Assert.False(channel.IsAuthenticated);
        // Any exception from a request on the unconnected channel is ignored; only the raised
        // Error events are checked.
        try { await channel.RequestAsync(new RequestServerTime()); } catch { }
        Assert.True(errors > 0);
    }

    [Fact]
    public async Task TokenLoginWithTheWebClientSessionOpensRequestsAndTheStream()
    {
        var ext = Part067.ManagementConsoleHost.MakeUser("Token-pw49");
        try
        {
            using var http = Part067.ManagementConsoleHost.Client();
            // Gets an access token for the new user from the web client login API. Prop finds
            // Token and access_token whatever their letter case.
            var token = await http.PostAsJsonAsync("webclient/api/Login/GetAccessToken", new { Username = ext.Number, Password = "Token-pw49" });
            using var tokenBody = JsonDocument.Parse(await token.Content.ReadAsStringAsync());
            var access = Prop(Prop(tokenBody.RootElement, "Token"), "access_token").GetString();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access);
            // With the bearer token set, this opens a session whose JSON reply carries sessionKey
            // and pass, the two values LoginWithToken takes below.
            var session = await http.PostAsJsonAsync("webclient/api/MyPhone/session", new { name = "Backend.Tests", version = "1.0", isHuman = false });
            Assert.True(session.IsSuccessStatusCode, session.StatusCode.ToString());
            using var data = JsonDocument.Parse(await session.Content.ReadAsStringAsync());

            var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
            // LoginWithToken is not awaited, so the test waits up to 10 seconds for the Connected
            // event before it sends any request.
            var connected = new TaskCompletionSource();
            channel.Connected += (_, _) => connected.TrySetResult();
            channel.LoginWithToken(MyPhoneHost.Url, data.RootElement.GetProperty("sessionKey").GetString(), data.RootElement.GetProperty("pass").GetString());
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // A ServerTime answer on this channel shows that the token session can make requests.
            Assert.IsType<ResponseServerTime>(await channel.RequestAsync(new RequestServerTime()));
            Assert.True(await channel.LogoutAsync());
        }
        finally
        {
            ext.Delete();
        }
    }

    [Fact]
    public async Task RepeatedWrongPasswordsFromOneAddressBlockItAfterTheStartUpGracePeriod()
    {
        var number = Users.Make("password3");
        var ip = "198.51.100." + Random.Shared.Next(1, 250);
        var blackList = MyPhoneHost.Get<IBlackListManager>();
        // The earlier limit is written back in the finally block, or an empty string if there was
        // none.
        var old = PhoneSystem.Root.GetParameterValue("MAX_LOGIN_ATTEMPTS_MYPHONE");
        // failures in the first minutes after the server started are not counted
        var manager = typeof(HttpClientFactory).Assembly.GetType("MyPhoneServer.Common.ClientManager")!;
        // Reads ClientManager's private static _startedAt by reflection. The wait below measures
        // it against DateTime.Now.
        var started = (System.DateTime)manager.GetField("_startedAt", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Waits until 3.1 minutes after the server start. For example, a start one minute ago
        // gives about 2.1 minutes of wait, while an older start gives a negative span and no wait
        // at all.
        var wait = started.AddMinutes(3.1) - System.DateTime.Now;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        try
        {
            // With a limit of 2, three rounds of failures from one address must end blocked. The
            // address must still be unblocked at the start of each round.
            PhoneSystem.Root.SetParameter("MAX_LOGIN_ATTEMPTS_MYPHONE", "2");
            // One DI scope supplies the services that every HandleRequest call below resolves.
            using var scope = MyPhoneHost.Host.Services.CreateScope();
            for (var i = 0; i < 3; i++)
            {
                Assert.False(blackList.IsIpBlocked(ip));
                // every refusal abandons the session: each try comes on a new one, as from a new client
                var client = HttpClientFactory.CreateClient(new MyPhoneSession(MyPhoneHost.Get<IMyPhoneSessionCache>(), ip, Guid.NewGuid().ToString("N")));
                // Each round sends a Login with user, protocol version and client info but no
                // password, then one with a wrong password. Both go straight into the request
                // handler with the test address as the source.
                foreach (var login in new[] { new Login { User = number, ProtocolVersion = "3.1", ClientInfo = "Backend.Tests" }, new Login { User = number, Password = "wrong" } })
                {
                    using var response = new MemoryStream();
                    await client.HandleRequest(scope.ServiceProvider, BaseMessageProcessor.ToGenericMessage(login), new RequestContext(ip, "Backend.Tests"), System.DateTime.UtcNow, response, "t", CancellationToken.None);
                }
            }
            Assert.True(blackList.IsIpBlocked(ip));
        }
        finally
        {
            // Restores the attempt limit and removes every black-list entry for the test address,
            // so that later logins from it are not refused.
            PhoneSystem.Root.SetParameter("MAX_LOGIN_ATTEMPTS_MYPHONE", old ?? "");
            PhoneSystem.Root.DeleteBlackListEntries(PhoneSystem.Root.GetBlackListEntries().Where(e => e.IPAddr == ip).ToArray());
        }
    }

    /// <summary>
    /// Returns the value of the first property whose name matches without regard to case; First
    /// throws if none matches.
    /// </summary>
    static JsonElement Prop(JsonElement e, string name) =>
        e.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
}
