using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

[Collection(MyPhoneCollection.Name)]
public class RequestTests
{
    [Fact]
    public async Task MyInfoComesOnTheStream()
    {
        await using var a = await Client.LogIn();
        await a.Channel.RequestAsync(new RequestMyInfo());
        var info = await a.WaitFor<MyExtensionInfo>(m => m.Number == a.Number);
        Assert.Equal("User", info.FirstName);
    }

    [Fact]
    public async Task ServerTimeIsNow()
    {
        await using var a = await Client.LogIn();
        var before = System.DateTime.UtcNow.AddSeconds(-2);
        var reply = await a.Request<ResponseServerTime>(new RequestServerTime());
        var sent = (System.DateTime)reply.SentAtServerLocalUTCtime;
        Assert.InRange(sent, before, System.DateTime.UtcNow.AddSeconds(2));
    }

    [Fact]
    public async Task AnInvalidRequestGetsAFailedAcknowledge()
    {
        await using var a = await Client.LogIn();
        // a favourites update needs its action
        var reply = await a.Channel.RequestAsync(new RequestUpdateFavorites());
        var ack = Assert.IsType<ResponseAcknowledge>(reply);
        Assert.False(ack.Success);
    }

    [Fact]
    public async Task StatusChangeLandsInTheConfiguration()
    {
        await using var a = await Client.LogIn();
        var reply = await a.Request<ResponseAcknowledge>(new RequestChangeStatus { FirstName = "Changed" });
        Assert.True(reply.Success, reply.Message);
        Assert.Equal("Changed", ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).FirstName);
    }

    [Fact]
    public async Task FavouritesMakeTheUsersFavouritesGroup()
    {
        await using var a = await Client.LogIn();
        var other = Users.Make("x");
        var reply = await a.Request<ResponseAcknowledge>(new RequestUpdateFavorites { Action = ActionType.FullUpdate, ExtensionNumbers = [other] });
        Assert.True(reply.Success, reply.Message);
        var group = PhoneSystem.Root.GetGroupByName("___FAVORITES___" + a.Number);
        Assert.NotNull(group);
        Assert.Contains(group.Members, m => m.Number == other);
    }

    [Fact]
    public async Task MakeCallIsRecordedAsACoreCommand()
    {
        await using var a = await Client.LogIn();
        var count = PhoneSystem.Root.GetAll<CoreCommand>().Length;
        var reply = await a.Channel.RequestAsync(new RequestMakeCall { Destination = "49998" });
        Assert.Contains(PhoneSystem.Root.GetAll<CoreCommand>().Skip(count), c => c.Args.Values.Contains("49998"));
    }

    [Fact]
    public async Task AnExtensionChangedByAnotherProgramReachesTheStream()
    {
        await using var a = await Client.LogIn();
        await a.Channel.RequestAsync(new RequestMyInfo());
        await a.WaitFor<MyExtensionInfo>(m => m.Number == a.Number);
        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        ext.LastName = "Renamed";
        ext.Save();
        await a.WaitFor<MyExtensionInfo>(m => m.LastName == "Renamed");
    }
}
