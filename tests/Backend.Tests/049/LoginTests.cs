using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

[Collection(MyPhoneCollection.Name)]
public class LoginTests
{
    [Fact]
    public async Task PasswordLoginGivesLoginInfoWithTheFreeLicence()
    {
        var number = Users.Make("password1");
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var info = await channel.LoginAsync(number, "password1");
        Assert.True(channel.IsAuthenticated, info?.ValidationMessage);
        Assert.Equal(2, channel.LicenseType);
        await channel.LogoutAsync();
    }
}
