using Microsoft.Extensions.Logging.Abstractions;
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
        Assert.Null(info);
        Assert.False(channel.IsAuthenticated);
    }

    [Fact]
    public async Task NothingListeningFailsTheLoginAndRaisesError()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, new Uri($"http://127.0.0.1:{port}/MyPhone/MPWebService.asmx"), "Backend.Tests", false);
        var errors = 0;
        channel.Error += (_, _) => Interlocked.Increment(ref errors);
        Assert.Null(await channel.LoginAsync("49999", "x"));
        Assert.False(channel.IsAuthenticated);
        try { await channel.RequestAsync(new RequestServerTime()); } catch { }
        Assert.True(errors > 0);
    }

}
