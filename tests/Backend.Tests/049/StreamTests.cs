/*
 * Tests the notification stream a logged-in client receives. Several clients each get only their
 * own extension info after RequestMyInfo, and a saved configuration change arrives as a later
 * MyExtensionInfo. A server-side Disconnect ends the stream, and keep-alive traffic holds a quiet
 * stream open. Most tests wait on the client's Connected task before relying on the stream. The
 * CompareAndUpdate test runs without any client. The last test reaches the private groups updater
 * by reflection and hands it a Recorder, which captures every Groups message with its bytes. That
 * checks that a full state goes out as one FullUpdate followed by Updated messages, each paired
 * with its own serialized bytes.
 */
using System.Reflection;
using MyPhone.Notifications;
using MyPhoneServer.Common;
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
        // Four clients log in concurrently; Task.WhenAll keeps the input order, so index i in the
        // next step matches a client.
        var clients = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Client.LogIn()));
        try
        {
            // the first two ask at once (their streams may not be attached yet), the others once theirs are
            await Task.WhenAll(clients.Select(async (c, i) =>
            {
                // WaitAsync throws TimeoutException after ten seconds, so a stream that never
                // attaches fails the test instead of hanging it.
                if (i >= 2) await c.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
                // On a failed acknowledge, the server's Message becomes the assertion text.
                var ack = await c.Request<ResponseAcknowledge>(new RequestMyInfo());
                Assert.True(ack.Success, ack.Message);
            }));
            foreach (var c in clients)
            {
                // Waits for the info carrying this client's own number, then scans everything
                // received for any other extension's number.
                var info = await c.WaitFor<MyExtensionInfo>(m => m.Number == c.Number);
                Assert.Equal("User", info.FirstName);
                // The scan holds a lock on Events, since notifications can still be added while it
                // runs; a null Number passes, and only a different number fails.
                lock (c.Events)
                    Assert.DoesNotContain(c.Events.OfType<MyExtensionInfo>(), m => m.Number != null && m.Number != c.Number);
            }
        }
        finally
        {
            // Disposal sits in finally, so a failed assertion still closes all four sessions.
            foreach (var c in clients) await c.DisposeAsync();
        }
    }

    [Fact]
    public async Task ConfigurationChangeReachesTheStreamAsADelta()
    {
        await using var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The initial state is received first, so the wait after the change can only match the
        // delta and not the first full info.
        await a.Request<ResponseAcknowledge>(new RequestMyInfo());
        await a.WaitFor<MyExtensionInfo>(m => m.Number == a.Number);

        // The extension is changed in the configuration directly, and Save is what makes the
        // change reach the stream.
        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        // The value is unique per client, e.g. Delta49001 for extension 49001, so another test's
        // change cannot satisfy the wait.
        ext.LastName = "Delta" + a.Number;
        ext.Save();

        await a.WaitFor<MyExtensionInfo>(m => m.LastName == "Delta" + a.Number);
    }

    [Fact]
    public void AnUnchangedOrUnsuppliedMonitorExpirationIsNoDelta()
    {
        // Returns a new value on each call, so equality rather than reference identity decides the
        // comparisons; System.DateTime converts implicitly to the notification DateTime type.
        MyPhone.Notifications.DateTime Expiry() => new System.DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var info = new MyExtensionInfo { Id = 1, MonitorExpiration = Expiry() };
        // CompareAndUpdate runs on the incoming object with the stored one as argument; null means
        // no delta, here because the expirations are equal.
        Assert.Null(new MyExtensionInfo { Id = 1, MonitorExpiration = Expiry() }.CompareAndUpdate(info));
        // An unset expiration is no delta either, and it must leave the stored value in place, as
        // the next assertion checks.
        Assert.Null(new MyExtensionInfo { Id = 1 }.CompareAndUpdate(info));
        Assert.Equal(Expiry(), info.MonitorExpiration);

        // GroupMember must follow the same two rules.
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
        // Looks up the server's IClient for this session id and ends its stream from the server
        // side.
        HttpClientFactory.GetClient(a.Channel.SessionId).Disconnect();
        await a.Disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Once the server has ended the stream, the channel no longer counts as authenticated.
        Assert.False(a.Channel.IsAuthenticated);
    }

    [Fact]
    public async Task KeepAliveHoldsAQuietStreamOpen()
    {
        await using var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Byte count before the wait; a rise afterwards shows keep-alives actually arrived, not
        // just that the socket stayed idle.
        var before = a.Channel.NotificationBytesReceived;
        // the client library gives up on a stream silent for twice the keep-alive time
        await Task.Delay(a.Channel.AddpTimeout * 2 + 3000);
        // The delay is in milliseconds, twice AddpTimeout plus 3000 (with an AddpTimeout of 10000
        // that is 23000 ms), past the point where a silent stream would be dropped.
        Assert.False(a.Disconnected.Task.IsCompleted);
        Assert.True(a.Channel.IsAuthenticated);
        Assert.True(a.Channel.NotificationBytesReceived > before);
    }

    [Fact]
    public async Task EachGroupOfAFullStateGoesWithTheBytesOfItsOwnMessage()
    {
        await using var a = await Client.LogIn();
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var groups = Enumerable.Range(0, 2).Select(_ =>
        {
            // Each group gets a random eight-character suffix after F49-, so the test can
            // recognise its groups in the full state; it is created with no members and made
            // globally visible.
            var g = PhoneSystem.Root.GetTenant().CreateGroup("F49-" + Guid.NewGuid().ToString("N")[..8], []);
            g.SetProperty("GLOBALLY_VISIBLE", "1");
            g.Save();
            return g;
        }).ToArray();
        try
        {
            // Gives the saved groups time to be picked up before the full state is queued.
            await Task.Delay(1000);
            // a session of the same extension that records what the full-state sender hands it
            var sent = new Recorder(HttpClientFactory.GetClient(a.Channel.SessionId));
            // Reads the static non-public groupsUpdater field of ClientManager; the null-forgiving
            // operators make a missing member fail at once with a NullReferenceException.
            var updater = typeof(IClient).Assembly.GetType("MyPhoneServer.Common.ClientManager")!.GetField("groupsUpdater", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            // QueueFullState gets the Recorder as its target, so the sender's output lands in
            // Received rather than on a network stream.
            updater.GetType().GetMethod("QueueFullState", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(updater, [sent]);
            (Groups Message, byte[] Bytes)[] full = [];
            // Polls every 50 ms for at most 100 rounds (about five seconds) until at least two
            // recorded messages contain an F49- group.
            for (var i = 0; i < 100 && full.Count(x => x.Message.Items.Any(g => g.Name?.StartsWith("F49-") == true)) < 2; i++)
            {
                await Task.Delay(50);
                // Copies under the same lock the Recorder takes when adding; messages with no
                // items are left out.
                lock (sent.Received) full = sent.Received.Where(x => x.Message.Items.Count > 0).ToArray();
            }
            Assert.True(full.Length >= 2);
            // The first non-empty message must be the FullUpdate, and every later one an Updated.
            Assert.Equal(ActionType.FullUpdate, full[0].Message.Action);
            Assert.All(full.Skip(1), x => Assert.Equal(ActionType.Updated, x.Message.Action));
            // Each recorded byte array must equal a fresh serialization of its own message, so no
            // message went out carrying another's bytes.
            Assert.All(full, x => Assert.Equal(sent.Serializer.Serialize(x.Message), x.Bytes));
        }
        finally
        {
            // Groups are looked up again by name before deleting; ?. skips any that are already
            // gone.
            foreach (var g in groups) PhoneSystem.Root.GetGroupByName(g.Name)?.Delete();
        }
    }

    /// <summary>
    /// IClient that forwards identity and serializer properties to the real session, refuses
    /// requests, ignores Disconnect and records Groups notifications with their bytes.
    /// </summary>
    sealed class Recorder(IClient inner) : IClient
    {
        public readonly List<(Groups Message, byte[] Bytes)> Received = new();
        public int AddpTimeout => inner.AddpTimeout;
        public string UserID => inner.UserID;
        public IMyPhoneSession Session => inner.Session;
        public IMessageSerializer Serializer => inner.Serializer;
        public int DNHash => inner.DNHash;
        public string ChatId => inner.ChatId;
        public Task<bool> HandleRequest(IServiceProvider serviceProvider, GenericMessage request, RequestContext transport,
            System.DateTime dtUtcArrived, Stream response, string traceId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public bool SendNotification(ProtoBuf.IExtensible eMessage, byte[] bytes)
        {
            // Only Groups messages are kept, but every notification reports true, so the sender
            // carries on with the rest.
            if (eMessage is Groups g) lock (Received) Received.Add((g, bytes));
            return true;
        }
        public Task SyncAnonymousSessionData(bool sendMessageOnCall = true) => Task.CompletedTask;
        public void Disconnect() { }
    }
}
