/*
 * Each test logs in a client, sends one or more requests to the request endpoint, then reads the
 * configuration directly to see that the change landed: a forwarding profile's custom message, an
 * agent's queue status, the life of a push subscription record, and wake-up calls limited by group
 * roles. Objects the test makes, a queue or a group, are deleted in finally blocks, and each
 * client is disposed asynchronously when its test ends. Where the server needs time to take in new
 * configuration, the first request goes through Fixtures.Until, which repeats it until the
 * predicate holds.
 */
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>Forwarding profiles, queue status, push subscriptions and wake-up calls of the user.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class OwnSettingsTests
{
    [Fact]
    public async Task ForwardingProfileMessageLandsInTheConfiguration()
    {
        await using var a = await Client.LogIn();
        // Single throws unless the user's extension has exactly one profile named "Away", so the
        // logged-in extension must come with it.
        var away = ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).FwdProfiles.Single(p => p.Name == "Away");
        // Both the collection and its item are marked Updated, and the item carries the stored
        // profile's ID and Name so the server can match it.
        var update = new ForwardingProfiles { Action = ActionType.Updated, Items = { new ForwardingProfile { Action = ActionType.Updated, Id = away.ID, Name = away.Name, CustomMessage = "Back at 3" } } };
        var ack = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestUpdateFwdProfile { Update = update }), r => r.Success == true);
        Assert.True(ack.Success, ack.Message);
        Assert.Equal("Back at 3", ((Extension)PhoneSystem.Root.GetDNByNumber(a.Number)).FwdProfiles.Single(p => p.Name == "Away").CustomMessage);

        // The same update is sent again with a 129-character message, and the server is expected
        // to refuse it.
        update.Items[0].CustomMessage = new string('x', 129);
        var refused = await a.Request<ResponseAcknowledge>(new RequestUpdateFwdProfile { Update = update });
        Assert.False(refused.Success);
    }

    [Fact]
    public async Task QueueStatusOfTheAgentLandsInTheQueue()
    {
        await using var agent = await Client.LogIn();
        // The queue number is "4986" plus a random number from 100 to 998, since the upper bound
        // is exclusive; 512, for example, gives "4986512".
        var q = PhoneSystem.Root.GetTenant().CreateQueue("4986" + Random.Shared.Next(100, 999));
        q.CreateAgent((Extension)PhoneSystem.Root.GetDNByNumber(agent.Number));
        q.Save();
        try
        {
            // Status reads the queue again by ID each time, so it sees what the server stored
            // rather than the local object q.
            QueueStatusType Status() => PhoneSystem.Root.GetByID<Queue>(q.ID).QueueAgents.Single().QueueStatus;
            // The request asks for the opposite of the agent's current state, so the assertion
            // sees a change whichever state a new agent starts in.
            var login = Status() != QueueStatusType.LoggedIn;
            var ack = await Fixtures.Until(() => agent.Request<ResponseAcknowledge>(new RequestSetQueueStatus { QueueId = q.ID, NewQueueStatus = login }), r => r.Success == true);
            Assert.True(ack.Success, ack.Message);
            Assert.Equal(login, Status() == QueueStatusType.LoggedIn);
        }
        finally
        {
            q.Delete();
        }
    }

    [Fact]
    public async Task PushSubscriptionIsStoredRenamedAndDeleted()
    {
        await using var a = await Client.LogIn();
        var address = "token-" + Guid.NewGuid().ToString("N");
        var ack = await a.Request<ResponseAcknowledge>(new PushSubscriptionData { DeliveryType = "W", DestinationAddress = address, ModelName = "Phone" });
        Assert.True(ack.Success, ack.Message);
        var id = PhoneSystem.Root.CreateStatistics("S_PUSH", a.Number + "." + address).ID;
        Assert.NotEqual(0, id);

        // The outer action is always Updated; the item's action chooses between renaming to "Mine"
        // and deleting.
        PushSubscriptions Change(ActionType action) => new()
        {
            Action = ActionType.Updated,
            Items = { new PushSubscription { Action = action, Id = id, Subscription = new PushSubscriptionData { CustomName = "Mine" } } },
        };
        // the server's subscription cache takes the new record in on its own thread
        ack = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestUpdatePushSubscriptions { Subscriptions = Change(ActionType.Updated) }), r => r.Success == true);
        Assert.True(ack.Success, ack.Message);
        Assert.Equal("Mine", PhoneSystem.Root.CreateStatistics("S_PUSH", a.Number + "." + address)["custom_name"]);

        ack = await a.Request<ResponseAcknowledge>(new RequestUpdatePushSubscriptions { Subscriptions = Change(ActionType.Deleted) });
        Assert.True(ack.Success, ack.Message);
        Assert.Equal(0, PhoneSystem.Root.CreateStatistics("S_PUSH", a.Number + "." + address).ID);
    }

    [Fact]
    public async Task WakeupCallIsSetListedAndDeletedByAManagerOfTheGuest()
    {
        // The group name is "W49-" plus the first 8 hex digits of a new GUID.
        var group = PhoneSystem.Root.GetTenant().CreateGroup("W49-" + Guid.NewGuid().ToString("N")[..8], ExtensionUtils.GroupHelper.DefaultGroupRoles);
        group.Save();
        await using var guest = await Client.LogIn(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"users\"/>")]);
        await using var manager = await Client.LogIn(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"managers\"/>")]);
        try
        {
            // The guest has only the users role, so its request for the manager's extension is
            // refused.
            var refused = await guest.Request<ResponseAcknowledge>(new RequestSetWakeupCall { TargetExtension = manager.Number, When = System.DateTime.UtcNow.AddHours(1) });
            Assert.False(refused.Success);

            // A fixed UTC time lets the listed value be compared exactly.
            var when = new System.DateTime(2030, 1, 2, 7, 30, 0, DateTimeKind.Utc);
            var ack = await manager.Request<ResponseAcknowledge>(new RequestSetWakeupCall { TargetExtension = guest.Number, When = when });
            Assert.True(ack.Success, ack.Message);
            Assert.Equal("scheduled", PhoneSystem.Root.CreateStatistics("S_WAKEUPCALLS", guest.Number)["status"]);
            var calls = await manager.Request<ResponseWakeupCalls>(new RequestGetWakeupCalls());
            Assert.Equal(when, (System.DateTime)calls.WakeupCalls.Single(c => c.ExtensionNumber == guest.Number).When);

            ack = await manager.Request<ResponseAcknowledge>(new RequestDeleteWakeupCall { TargetExtension = guest.Number });
            Assert.True(ack.Success, ack.Message);
            // After the deletion, the S_WAKEUPCALLS lookup for the guest gives ID 0, meaning no
            // record.
            Assert.Equal(0, PhoneSystem.Root.CreateStatistics("S_WAKEUPCALLS", guest.Number).ID);
        }
        finally
        {
            group.Delete();
        }
    }
}
