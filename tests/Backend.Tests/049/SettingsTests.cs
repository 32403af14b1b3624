using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>The user's own settings and the requests the dispatcher refuses.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SettingsTests
{
    [Fact]
    public async Task FavouritesInsertAndDeleteChangeTheOwnersFavouritesGroup()
    {
        await using var a = await Client.LogIn();
        var b = Users.Make("fav-b");
        var group = "___FAVORITES___" + a.Number;
        try
        {
            var ack = await a.Request<ResponseAcknowledge>(new RequestUpdateFavorites { Action = ActionType.Inserted, ExtensionNumbers = { b, a.Number } });
            Assert.True(ack.Success, ack.Message);
            var members = PhoneSystem.Root.GetGroupByName(group).GroupMembers.Select(m => m.DN.Number).ToArray();
            Assert.Contains(b, members);

            ack = await a.Request<ResponseAcknowledge>(new RequestUpdateFavorites { Action = ActionType.Deleted, ExtensionNumbers = { b } });
            Assert.True(ack.Success, ack.Message);
            Assert.DoesNotContain(b, PhoneSystem.Root.GetGroupByName(group).GroupMembers.Select(m => m.DN.Number));
        }
        finally
        {
            PhoneSystem.Root.GetGroupByName(group)?.Delete();
            PhoneSystem.Root.GetDNByNumber(b)?.Delete();
        }
    }

    [Fact]
    public async Task RequestWithoutAHandlerGetsAFailedAcknowledge()
    {
        await using var a = await Client.LogIn();
        // a server-to-client message has a slot in the envelope but no handler
        var reply = Assert.IsType<ResponseAcknowledge>(await a.Channel.RequestAsync(new ResponseServerTime()));
        Assert.False(reply.Success);
        Assert.Equal(1, reply.ErrorCode);
    }

    [Fact]
    public async Task OneTimeLoginIsRefused()
    {
        await using var a = await Client.LogIn();
        var reply = await a.Request<ResponseAcknowledge>(new RequestOneTimeLogin());
        Assert.False(reply.Success);
        Assert.Contains("disabled", reply.Message);
    }

    [Fact]
    public async Task WelcomeEmailIsRequestedOnlyForAUserWithAnAddress()
    {
        await using var a = await Client.LogIn(e => e.EmailAddress = "welcome@test.local");
        var ack = await a.Request<ResponseAcknowledge>(new RequestWelcomeEmail());
        Assert.True(ack.Success, ack.Message);
        Assert.Equal("1", PhoneSystem.Root.GetDNByNumber(a.Number).GetPropertyValue("REQUEST_WELCOME_EMAIL"));

        await using var b = await Client.LogIn();
        var refused = await b.Request<ResponseAcknowledge>(new RequestWelcomeEmail());
        Assert.False(refused.Success);
        Assert.NotEqual("1", PhoneSystem.Root.GetDNByNumber(b.Number).GetPropertyValue("REQUEST_WELCOME_EMAIL"));
    }

    [Fact]
    public async Task SystemParametersAndRightsOfAPlainUser()
    {
        await using var a = await Client.LogIn();
        // parameters a running system has, set for this test and put back after it
        var names = new[] { "CUSTOM1NAME", "DOWNLOADS_URL", "WEB_ROOT_LOCAL_SEC" };
        var old = names.Select(PhoneSystem.Root.GetParameterValue).ToArray();
        try
        {
            PhoneSystem.Root.SetParameter("DOWNLOADS_URL", "https://127.0.0.1/downloads/");
            PhoneSystem.Root.SetParameter("WEB_ROOT_LOCAL_SEC", "https://127.0.0.1:5001/");
            PhoneSystem.Root.SetParameter("CUSTOM1NAME", "Custom49");
            var parameters = await a.Request<ResponseSystemParameters>(new RequestGetSystemParameters());
            Assert.Equal("Custom49", parameters.Custom1Name);
        }
        finally
        {
            for (var i = 0; i < names.Length; i++)
                PhoneSystem.Root.SetParameter(names[i], old[i] ?? "");
        }
        var rights = await a.Request<ResponseGetMyRights>(new RequestGetMyRights());
        Assert.False(rights.CanModifyCompanyBook);
    }
}
