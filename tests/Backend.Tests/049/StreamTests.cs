using MyPhone.Notifications;
using MyPhoneServer.Http;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// The notification stream: the user's state after RequestMyInfo, configuration deltas, the
/// stream's end.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class StreamTests
{
    [Fact]
    public async Task EachOfSeveralClientsGetsItsOwnStateWhetherItAsksBeforeOrAfterTheStreamStarts()
    {
        var clients = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Client.LogIn()));
        try
        {
            // the first two ask at once (their streams may not be attached yet), the others once theirs are
            await Task.WhenAll(clients.Select(async (c, i) =>
            {
                if (i >= 2) await c.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
                var ack = await c.Request<ResponseAcknowledge>(new RequestMyInfo());
                Assert.True(ack.Success, ack.Message);
            }));
            foreach (var c in clients)
            {
                var info = await c.WaitFor<MyExtensionInfo>(m => m.Number == c.Number);
                Assert.Equal("User", info.FirstName);
                lock (c.Events)
                    Assert.DoesNotContain(c.Events.OfType<MyExtensionInfo>(), m => m.Number != null && m.Number != c.Number);
            }
        }
        finally
        {
            foreach (var c in clients) await c.DisposeAsync();
        }
    }

    [Fact]
    public async Task ConfigurationChangeReachesTheStreamAsADelta()
    {
        await using var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await a.Request<ResponseAcknowledge>(new RequestMyInfo());
        await a.WaitFor<MyExtensionInfo>(m => m.Number == a.Number);

        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        ext.LastName = "Delta" + a.Number;
        ext.Save();

        await a.WaitFor<MyExtensionInfo>(m => m.LastName == "Delta" + a.Number);
    }

    [Fact]
    public void AnUnchangedOrUnsuppliedMonitorExpirationIsNoDelta()
    {
        MyPhone.Notifications.DateTime Expiry() => new System.DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var info = new MyExtensionInfo { Id = 1, MonitorExpiration = Expiry() };
        Assert.Null(new MyExtensionInfo { Id = 1, MonitorExpiration = Expiry() }.CompareAndUpdate(info));
        Assert.Null(new MyExtensionInfo { Id = 1 }.CompareAndUpdate(info));
        Assert.Equal(Expiry(), info.MonitorExpiration);

        var member = new MyPhone.Notifications.GroupMember { Id = 1, MonitorExpiration = Expiry() };
        Assert.Null(new MyPhone.Notifications.GroupMember { Id = 1, MonitorExpiration = Expiry() }.CompareAndUpdate(member));
        Assert.Null(new MyPhone.Notifications.GroupMember { Id = 1 }.CompareAndUpdate(member));
        Assert.Equal(Expiry(), member.MonitorExpiration);
    }

    [Fact]
    public async Task StreamEndedByTheServerRaisesDisconnected()
    {
        var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        HttpClientFactory.GetClient(a.Channel.SessionId).Disconnect();
        await a.Disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(a.Channel.IsAuthenticated);
    }

    [Fact]
    public async Task KeepAliveHoldsAQuietStreamOpen()
    {
        await using var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var before = a.Channel.NotificationBytesReceived;
        // the client library gives up on a stream silent for twice the keep-alive time
        await Task.Delay(a.Channel.AddpTimeout * 2 + 3000);
        Assert.False(a.Disconnected.Task.IsCompleted);
        Assert.True(a.Channel.IsAuthenticated);
        Assert.True(a.Channel.NotificationBytesReceived > before);
    }
}
