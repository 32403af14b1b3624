/*
 * Tests how a client's requests are let through and which requests a role may make. The first test
 * fills the only request slot with a Login whose reply write HeldStream keeps open. It then shows
 * that a second request is refused without any reply being written. The second test shows that the
 * office-hours override is set for a group manager and refused to a plain user. Each test restores
 * the parameters or tenant property it changes and deletes what it creates.
 */
using ManagementConsoleJS.MyPhone;
using Microsoft.Extensions.DependencyInjection;
using MyPhone.Notifications;
using MyPhoneServer.Http;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>The per-client request gate and role-bound requests.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class DispatchTests
{
    /// <summary>A reply stream whose writes wait until it is let go: its request keeps its slot.</summary>
    sealed class HeldStream : MemoryStream
    {
        /// <summary>
        /// Release lets held writes go on. Writing is set as soon as a write starts, which tells
        /// the test that the request now holds its slot.
        /// </summary>
        public readonly ManualResetEventSlim Release = new();
        public readonly ManualResetEventSlim Writing = new();
        public override void Write(byte[] buffer, int offset, int count) { Writing.Set(); Release.Wait(); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Writing.Set(); Release.Wait(); base.Write(buffer); }
    }

    [Fact]
    public async Task RequestFindingNoFreeSlotInTimeIsRefused()
    {
        var number = Users.Make("gate-pw");
        var names = new[] { "MYPHONE_MAX_SIM_REQUESTS", "MYPHONE_MAX_WAIT_FOR_THREAD" };
        // Previous values are read before any change so the finally block can put them back; a
        // missing value is written back as an empty string.
        var old = names.Select(PhoneSystem.Root.GetParameterValue).ToArray();
        HeldStream held = null;
        try
        {
            // With a single slot and a short wait for a free one, the second request gives up
            // while the first is held.
            PhoneSystem.Root.SetParameter("MYPHONE_MAX_SIM_REQUESTS", "1");
            PhoneSystem.Root.SetParameter("MYPHONE_MAX_WAIT_FOR_THREAD", "300");
            var client = HttpClientFactory.CreateClient(new MyPhoneSession(MyPhoneHost.Get<IMyPhoneSessionCache>(), "127.0.0.1", Guid.NewGuid().ToString("N")));
            using var scope = MyPhoneHost.Host.Services.CreateScope();
            Task<bool> Send(Stream reply) => client.HandleRequest(scope.ServiceProvider,
                BaseMessageProcessor.ToGenericMessage(new Login { User = number, ProtocolVersion = "3.1", ClientInfo = "Backend.Tests" }),
                new RequestContext("127.0.0.1", "Backend.Tests"), System.DateTime.UtcNow, reply, "t", CancellationToken.None);

            held = new HeldStream();
            var first = Task.Run(() => Send(held));
            // Waiting for the write to start proves the first request is inside the gate before
            // the second is sent; without it, the second request could take the slot.
            Assert.True(held.Writing.Wait(TimeSpan.FromSeconds(10)));

            using var second = new MemoryStream();
            Assert.False(await Send(second));
            Assert.Equal(0, second.Length);

            held.Release.Set();
            Assert.True(await first);
        }
        finally
        {
            // Releasing again here keeps the first request from blocking forever when an assertion
            // fails before the normal release.
            held?.Release.Set();
            for (var i = 0; i < names.Length; i++)
                PhoneSystem.Root.SetParameter(names[i], old[i] ?? "");
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    [Fact]
    public async Task OfficeHoursModeIsSetByAManagerAndRefusedToAUser()
    {
        var group = PhoneSystem.Root.GetTenant().CreateGroup("G49-" + Guid.NewGuid().ToString("N")[..8], []);
        group.Save();
        await using var user = await Client.LogIn();
        await using var manager = await Client.LogIn(e => e.GroupMembership = [group.CreateGroupMember(e, "<role name=\"managers\"/>")]);
        var tenant = PhoneSystem.Root.GetTenant();
        var old = tenant.GetPropertyValue("OVERRIDEOFFICETIME");
        try
        {
            var refused = await user.Request<ResponseAcknowledge>(new RequestSetOfficeHoursMode { CurrentInOutOfficeMode = 2 });
            Assert.False(refused.Success);
            Assert.Equal(old, PhoneSystem.Root.GetTenant().GetPropertyValue("OVERRIDEOFFICETIME"));

            var ack = await manager.Request<ResponseAcknowledge>(new RequestSetOfficeHoursMode { CurrentInOutOfficeMode = 2 });
            Assert.True(ack.Success, ack.Message);
            Assert.Equal("2", PhoneSystem.Root.GetTenant().GetPropertyValue("OVERRIDEOFFICETIME"));
        }
        finally
        {
            // The tenant is read again because the manager's request changed the stored property
            // after the first read.
            tenant = PhoneSystem.Root.GetTenant();
            tenant.SetProperty("OVERRIDEOFFICETIME", old ?? "");
            tenant.Save();
            group.Delete();
        }
    }
}
