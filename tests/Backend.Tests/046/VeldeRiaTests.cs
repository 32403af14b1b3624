using CallFlow.CFD;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part046;

/// <summary>
/// The call-flow program run as its Main builds it: a route point's script compiled on the
/// configuration, a call raised on the route point as the core reports one (the caller's leg, the
/// leg on the route point and its media dialogue), the script's request to the core recorded, the
/// call terminated when its records go, and the program stopped.
/// </summary>
public class VeldeRiaTests
{
    /// <summary>A script as a call flow of the designer makes one: it takes a step of the call-flow
    /// module (the target number from a parameter) and routes the call there.</summary>
    private static string Script(string parameter) => $$"""
        using System.Collections.Generic;
        using System.Threading.Tasks;
        using CallFlow;
        using CallFlow.CFD;
        using SOLLAVEX.Configuration;
        using SOLLAVEX.PBXAPI;
        namespace MyScripts
        {
            public class Reception : ScriptBase<Reception>, ICallflow
            {
                public override async Task<bool> StartAsync()
                {
                    using var scope = CfdModule.Instance.CreateScope(this, MyCall, "Reception");
                    var target = scope.CreateComponent<SollavexGetGlobalPropertyComponent>("target");
                    target.PropertyName = "{{parameter}}";
                    await target.Start(new Dictionary<string, Variable>());
                    var result = await MyCall.RouteToAsync(new DestinationStruct(DestinationType.External, null, target.PropertyValue), 30);
                    return result.Success;
                }
                public void PostStartEvent() { }
                public void PostDTMFReceivedEvent(char digit) { }
                public void PostPromptPlayedEvent() { }
                public void PostTransferFailedEvent() { }
                public void PostMakeCallResultEvent(bool result) { }
                public void PostCallTerminatedEvent() { }
                public void PostTimeoutEvent(object state) { }
            }
        }
        """;

    private static T Wait<T>(Func<T> read, Func<T, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        var value = read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
            value = read();
        }
        return value;
    }

    // Job: the program's run: the script compiled, a call on the route point routed by it (the
    // route request recorded), the call terminated when its leg and dialogue are gone, a clean stop.
    [Fact]
    public async Task Runs_the_route_points_script_for_a_call_until_stopped()
    {
        var number = "46" + Random.Shared.Next(1000, 9999);
        var parameter = "CFD_RUN_TARGET_" + number;
        var callId = Random.Shared.Next(460000, 469999);
        var since = DateTime.UtcNow.AddSeconds(-1);
        PhoneSystem.Root.SetParameter(parameter, "5550146");
        var made = new List<OMObject>();
        var host = await VeldeRiaHost.StartAsync();
        try
        {
            Assert.Same(host.Resolve<CfdModule>(), CfdModule.Instance);
            new RoutePoint { Number = number, ScriptCode = Script(parameter) }.Save();
            Assert.Equal("1", Wait(() => PhoneSystem.Root.GetDNByNumber(number)?.GetPropertyValue("COMPILATION_SUCCEEDED"), v => v == "1"));

            var dialog = RaiseCall(PhoneSystem.Root.GetDNByNumber(number), callId, made)["sip_dialog_set_id"];

            var route = Command(since, "RouteTo", "callid", callId.ToString());
            Assert.NotNull(route);
            Assert.Equal("5550146", route.Args["external"]);

            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            // the routed leg left the route point; with its dialogue gone the call is terminated
            var terminated = "FireTerminate and remove mapping for existing SIP dialogue " + dialog;
            Assert.Contains(terminated, Wait(() => ReadLog(host), l => l.Contains(terminated)));
        }
        finally
        {
            await host.StopAsync();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
            PhoneSystem.Root.GetParameterByName(parameter)?.Delete();
        }
        Assert.Contains("Application is shutting down", ReadLog(host));
    }

    /// <summary>A call on the DN as the core reports it: the caller's leg, the media dialogue and the leg on the DN.</summary>
    private static ActiveConnection RaiseCall(DN dn, int callId, List<OMObject> made)
    {
        var dialog = "dlg-" + Guid.NewGuid().ToString("N");
        var caller = new ActiveConnection { CallID = callId, CallConnectionID = 1, ExternalParty = "5550100", Status = ConnectionStatus.Talking };
        caller.Save();
        made.Add(caller);
        var dialogue = PhoneSystem.Root.CreateStatistics("S_QCALLDIALOG", dialog);
        dialogue["state"] = "connected";
        dialogue.update();
        made.Add(dialogue);
        var leg = new ActiveConnection
        {
            CallID = callId, CallConnectionID = 2, InternalParty = dn,
            Status = ConnectionStatus.Talking, PartyConnectionID = caller.ID, LastChangeStatus = DateTime.UtcNow,
        };
        leg["sip_dialog_set_id"] = dialog;
        leg.Save();
        made.Add(leg);
        return leg;
    }

    private static CoreCommand Command(DateTime since, string name, string key, string value) =>
        Wait(() => PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == name && c.Args.GetValueOrDefault(key) == value), c => c != null);

    // A connected call on an IVR asks for the routing prompt and, once the core reports it played,
    // is routed to the IVR's time-based destination.
    [Fact]
    public async Task A_call_on_an_ivr_is_routed_once_its_routing_prompt_has_played()
    {
        var since = DateTime.UtcNow.AddSeconds(-1);
        var callId = Random.Shared.Next(470000, 479999);
        var ivr = PhoneSystem.Root.GetTenant().CreateIVR("47" + Random.Shared.Next(1000, 9999));
        var route = new DestinationStruct(DestinationType.External, null, "5550147");
        (ivr.OfficeHoursRoute, ivr.OutOfOfficeHoursRoute, ivr.BreakTimeRoute, ivr.HolidaysRoute) = (route, route, route, route);
        ivr.OfficeHoursRoutePromptEnabled = true;
        ivr.OfficeHoursRoutePrompt = "Welcome.wav";
        ivr.Save();
        var made = new List<OMObject>();
        var host = await VeldeRiaHost.StartAsync();
        try
        {
            var leg = RaiseCall(PhoneSystem.Root.GetDNByNumber(ivr.Number), callId, made);
            Assert.NotNull(Command(since, "service-call", "method", "play_routing_prompt"));
            leg = PhoneSystem.Root.GetByID<ActiveConnection>(leg.ID);
            leg["public_routing_prompt_played"] = "1";
            leg.Save();

            var routed = Command(since, "RouteTo", "callid", callId.ToString());
            Assert.NotNull(routed);
            Assert.Equal("5550147", routed.Args["external"]);
            Assert.DoesNotContain("Skip routing due to call termination", ReadLog(host));
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            await host.StopAsync();
            PhoneSystem.Root.GetByID<DN>(ivr.ID)?.Delete();
        }
    }

    // A group made while the program runs gets its entrance flow, which routes its calls.
    [Fact]
    public async Task A_group_made_while_running_routes_its_calls()
    {
        var since = DateTime.UtcNow.AddSeconds(-1);
        var callId = Random.Shared.Next(480000, 489999);
        var host = await VeldeRiaHost.StartAsync();
        var group = PhoneSystem.Root.GetTenant().CreateGroup("Entrance " + callId, []);
        var made = new List<OMObject>();
        try
        {
            group.AllowCallService = true;
            group.CurrentGroupHours = GroupHoursMode.CustomPromptAndRedirect;
            group.OverrideExpiresAt = DateTime.Now.AddDays(1);
            group.CustomOperator = new DestinationStruct(DestinationType.External, null, "5550148");
            group.DisableCustomPrompt = true;
            group.Save();

            RaiseCall(PhoneSystem.Root.GetByID<DN>(group.ID), callId, made);
            var routed = Command(since, "RouteTo", "callid", callId.ToString());
            Assert.NotNull(routed);
            Assert.Equal("5550148", routed.Args["external"]);
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            await host.StopAsync();
            PhoneSystem.Root.GetByID<DN>(group.ID)?.Delete();
            CallFlow.ScriptingHost.RemoveBuiltInScript(group.Number);
        }
    }

    private static string ReadLog(VeldeRiaHost host)
    {
        using var stream = new FileStream(host.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }
}
