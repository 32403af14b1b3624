using CallFlow.CFD;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>The steps that command calls: a call made from an extension's phone, a transfer to a voicemail box.</summary>
public class CallControlStepTests(CfdHostFixture host) : IClassFixture<CfdHostFixture>
{
    // Job: a call placed from the origin extension's registered phone (a MakeCall request to the
    // core); the step waits until the core reports the call connected.
    [Fact]
    public async Task Make_call_step_places_the_call_and_waits_until_it_is_connected()
    {
        using var flow = new TestFlow(host.Module);
        var number = "19" + Random.Shared.Next(100000, 999999);
        var origin = PhoneSystem.Root.GetTenant().CreateExtension(number);
        origin.Save();
        var phone = new RegistrarRecord { DN = origin, Contact = $"sip:{number}@127.0.0.1:5062" };
        phone.Save();
        ActiveConnection leg = null;
        try
        {
            var call = flow.Create<MakeCallComponent>("dial");
            call.OriginHandler = () => " " + number + " ";
            call.Destination = "5550177";
            call.TimeoutSeconds = 20;
            flow.Root = call;

            flow.PostStartEvent();
            Assert.Equal(EventResults.Wait, await flow.Next());
            var request = PhoneSystem.Root.GetAll<CoreCommand>().Last(c => c.Name == "MakeCall" && c.Args["origin"] == number);
            Assert.Equal("5550177", request.Args["destination"]);
            Assert.Equal(phone.Contact, request.Args["contact"]);

            // the core reports the new call's leg connected
            leg = new ActiveConnection { CallID = request.ID, CallConnectionID = 1, InternalParty = origin, Status = ConnectionStatus.Connected };
            leg.Save();
            Assert.Equal(EventResults.MoveToNextComponent, await flow.Next());
            Assert.True(call.Result);
        }
        finally
        {
            leg?.Delete();
            phone.Delete();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    // An origin with no registered phone can't dial.
    [Fact]
    public async Task Make_call_from_an_extension_without_a_phone_fails()
    {
        using var flow = new TestFlow(host.Module);
        var number = "19" + Random.Shared.Next(100000, 999999);
        PhoneSystem.Root.GetTenant().CreateExtension(number).Save();
        try
        {
            var call = flow.Create<MakeCallComponent>("dial");
            call.Origin = number;
            call.Destination = "5550177";
            var error = await Assert.ThrowsAsync<Exception>(() => call.Start(flow.Timer, flow.Variables, flow.TempFiles, flow.Prompts));
            Assert.Equal($"Origin has no registrars - Origin='{number}'", error.Message);
        }
        finally
        {
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    // Job: a transfer to an extension's voicemail box (the VMAIL prefix and the number); when the
    // call doesn't leave within the watch time the transfer counts as failed and the flow goes on.
    [Fact]
    public async Task Transfer_to_voicemail_replaces_the_call_and_goes_on_when_it_fails()
    {
        using var flow = new TestFlow(host.Module);
        var number = "19" + Random.Shared.Next(100000, 999999);
        PhoneSystem.Root.GetTenant().CreateExtension(number).Save();
        var prefix = PhoneSystem.Root.GetParameterValue("VMAIL");
        PhoneSystem.Root.SetParameter("VMAIL", "*9");
        try
        {
            var transfer = flow.Create<TransferComponent>("to voicemail");
            transfer.DestinationHandler = () => number;
            transfer.TransferToVoicemail = true;
            transfer.DelayMilliseconds = 0;
            flow.Root = transfer;

            flow.PostStartEvent();
            Assert.Equal(EventResults.Wait, await flow.Next());
            Assert.Equal(["*9" + number], flow.Call.ReplacedWith);
            Assert.Equal(EventResults.Wait, await flow.Next()); // the watch timer: still on the flow
            Assert.Equal(EventResults.MoveToNextComponent, await flow.Next()); // transfer failed
        }
        finally
        {
            if (prefix != null) PhoneSystem.Root.SetParameter("VMAIL", prefix);
            else PhoneSystem.Root.GetParameterByName("VMAIL")?.Delete();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }
}
