using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class RequestTests
{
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
    public async Task StatusChangeLandsInTheConfiguration()
    {
        await using var a = await Client.LogIn();
        var reply = await a.Request<ResponseAcknowledge>(new RequestChangeStatus { FirstName = "Changed" });
        Assert.True(reply.Success, reply.Message);
        Assert.Equal("Changed", ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).FirstName);
    }

    [Fact]
    public async Task MakeCallIsRecordedAsACoreCommand()
    {
        await using var a = await Client.LogIn();
        var count = PhoneSystem.Root.GetAll<CoreCommand>().Length;
        var reply = await a.Channel.RequestAsync(new RequestMakeCall { Destination = "49998" });
        Assert.Contains(PhoneSystem.Root.GetAll<CoreCommand>().Skip(count), c => c.Args.Values.Contains("49998"));
    }
}
