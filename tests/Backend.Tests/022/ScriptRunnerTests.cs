using CallFlowCore;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part022;

/// <summary>
/// The script service on the configuration stand-in: route points with script code, and calls
/// raised as the core reports them (a connection on the DN, its caller's leg, and the media
/// dialogue of the same SIP dialog); the commands the scripts send to the core are recorded.
/// </summary>
public class ScriptRunnerTests
{
    private static int next = new Random().Next(100, 900) * 10;

    private static string RoutingScript(string number) => $$"""
        using System.Threading.Tasks;
        using CallFlow;
        using SOLLAVEX.Configuration;
        using SOLLAVEX.PBXAPI;
        namespace MyScripts
        {
            public class Forward : ScriptBase<Forward>
            {
                public override async Task<bool> StartAsync()
                {
                    var result = await MyCall.RouteToAsync(new DestinationStruct(DestinationType.External, null, "{{number}}"), 30);
                    return result.Success;
                }
            }
        }
        """;

    private static string RecordingScript(string number) => $$"""
        using System.Threading.Tasks;
        using CallFlow;
        using SOLLAVEX.Configuration;
        using SOLLAVEX.PBXAPI;
        namespace MyScripts
        {
            public class Recorder : ScriptBase<Recorder>
            {
                public override async Task<bool> StartAsync()
                {
                    if (!await MyCall.StartRecording("rec-{{number}}.wav"))
                        return false;
                    var result = await MyCall.RouteToAsync(new DestinationStruct(DestinationType.External, null, "{{number}}"), 30);
                    return result.Success;
                }
            }
        }
        """;

    private static T Wait<T>(Func<T> read, Func<T, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        var value = read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
            value = read();
        }
        return value;
    }

    private static string Property(string number, string name) => PhoneSystem.Root.GetDNByNumber(number)?.GetPropertyValue(name);

    [Fact]
    public void Route_point_code_is_compiled_and_a_failed_compile_keeps_the_last_working_code()
    {
        var number = "88" + Interlocked.Increment(ref next);
        var rp = new RoutePoint { Number = number, ScriptCode = RoutingScript("5550123") };
        rp.Save();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            Assert.Equal("1", Wait(() => Property(number, "COMPILATION_SUCCEEDED"), v => v == "1"));
            Assert.Equal("0", Property(number, "INVALID_SCRIPT"));
            Assert.Contains("PhoneSystem", Property(number, "REFERENCES"));

            var broken = RoutingScript("5550123").Replace("return result.Success;", "return missing;");
            var stored = (RoutePoint)PhoneSystem.Root.GetDNByNumber(number);
            stored.ScriptCode = broken;
            stored.Save();

            Assert.Equal("0", Wait(() => Property(number, "COMPILATION_SUCCEEDED"), v => v == "0"));
            Assert.Contains("CS0103", Property(number, "COMPILATION_RESULT"));
            Assert.Equal(broken, Property(number, "REJECTED_CODE"));
            Assert.Equal(RoutingScript("5550123"), Wait(() => ((RoutePoint)PhoneSystem.Root.GetDNByNumber(number)).ScriptCode, c => c != broken));
        }
        finally
        {
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    [Fact]
    public void A_call_on_the_route_point_runs_its_script_and_the_route_request_is_recorded()
    {
        var number = "88" + Interlocked.Increment(ref next);
        var callId = 700000 + next;
        var dialog = "dlg-" + Guid.NewGuid().ToString("N");
        var since = DateTime.UtcNow.AddSeconds(-1);
        var rp = new RoutePoint { Number = number, ScriptCode = RoutingScript("5550199") };
        rp.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            Assert.Equal("1", Wait(() => Property(number, "COMPILATION_SUCCEEDED"), v => v == "1"));

            // the caller's leg, then the leg on the route point and its media dialogue
            var caller = new ActiveConnection { CallID = callId, CallConnectionID = 1, ExternalParty = "5550100", Status = ConnectionStatus.Talking };
            caller.Save();
            made.Add(caller);
            var dialogue = PhoneSystem.Root.CreateStatistics("S_QCALLDIALOG", dialog);
            dialogue["state"] = "connected";
            dialogue.update();
            made.Add(dialogue);
            var leg = new ActiveConnection
            {
                CallID = callId, CallConnectionID = 2, InternalParty = PhoneSystem.Root.GetDNByNumber(number),
                Status = ConnectionStatus.Talking, PartyConnectionID = caller.ID, LastChangeStatus = DateTime.UtcNow,
            };
            leg["sip_dialog_set_id"] = dialog;
            leg.Save();
            made.Add(leg);

            var route = Wait(() => PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "RouteTo" && c.Args.GetValueOrDefault("callid") == callId.ToString()),
                c => c != null);
            Assert.NotNull(route);
            Assert.Equal("5550199", route.Args["external"]);
            Assert.Equal(leg.ID.ToString(), route.Args["connection"]);
            // the routed leg left the route point
            Assert.Null(PhoneSystem.Root.GetByID<ActiveConnection>(leg.ID));
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }

    [Fact]
    public void A_recording_the_core_reports_while_taking_the_request_completes_the_scripts_start()
    {
        var number = "88" + Interlocked.Increment(ref next);
        var callId = 750000 + next;
        var since = DateTime.UtcNow.AddSeconds(-1);
        var rp = new RoutePoint { Number = number, ScriptCode = RecordingScript("5550177") };
        rp.Save();
        var made = new List<OMObject>();
        // the core answers the request at once: the dialogue reports the file as recording
        EventHandler<NotificationEventArgs> core = (_, e) =>
        {
            if (e.ConfObject is CoreCommand c && c.Args.GetValueOrDefault("method") == "rec_start" && c.Args.GetValueOrDefault("dn") == number)
            {
                var dialogue = made.OfType<Statistics>().Single();
                dialogue["recstate"] = "Recording";
                dialogue["recfile"] = c.Args["file"];
                dialogue.update();
            }
        };
        PhoneSystem.Root.Inserted += core;
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            Assert.Equal("1", Wait(() => Property(number, "COMPILATION_SUCCEEDED"), v => v == "1"));
            BuiltInFlowTests.RaiseCall(PhoneSystem.Root.GetDNByNumber(number), callId, made);

            var route = Wait(() => PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "RouteTo" && c.Args.GetValueOrDefault("callid") == callId.ToString()),
                c => c != null);
            Assert.Equal("5550177", route?.Args["external"]);
        }
        finally
        {
            PhoneSystem.Root.Inserted -= core;
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetDNByNumber(number)?.Delete();
        }
    }
}

public class BuiltInFlowTests
{
    private static int next = new Random().Next(100, 900) * 10;

    [Fact]
    public void Built_in_flows_are_joined_to_their_dn_kinds_as_the_service_starts_and_as_dns_change()
    {
        var n = Interlocked.Add(ref next, 10);
        var tenant = PhoneSystem.Root.GetTenant();
        var made = new List<DN>();
        T Make<T>(T dn) where T : DN { dn.Save(); made.Add(dn); return dn; }
        var router = PhoneSystem.Root.GetDNByNumber("ROUTER") == null ? Make(new RoutePoint { Number = "ROUTER" }) : null;
        var group = tenant.CreateGroup("Flows " + n, []);
        group.AllowCallService = true;
        Make(group);
        var quietGroup = tenant.CreateGroup("Quiet " + n, []);
        Make(quietGroup);
        var hunt = tenant.CreateRingGroup($"6{n + 1}");
        hunt.RingStrategy = StrategyType.Hunt;
        Make(hunt);
        var paging = tenant.CreateRingGroup($"6{n + 2}");
        paging.RingStrategy = StrategyType.Paging;
        Make(paging);
        var shared = Make(tenant.CreateParkExtension($"SP{n}"));
        var park = Make(tenant.CreateParkExtension($"*6{n}"));
        var ivr = Make(tenant.CreateIVR($"6{n + 3}"));
        var menu = Make(tenant.CreateSpecialMenu($"6{n + 4}"));
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            Type Flow(DN dn) => CallFlow.ScriptingHost.GetInstance(new Part024.ScriptCall(), dn.Number)?.GetType();
            Assert.Equal(typeof(CallFlowCore.BuiltIn.Router.Router), Flow(PhoneSystem.Root.GetDNByNumber("ROUTER")));
            Assert.Equal(typeof(CallFlowCore.BuiltIn.GroupEntrance.GroupEntrance), Flow(group));
            Assert.Null(Flow(quietGroup));
            Assert.Equal(typeof(CallFlowCore.BuiltIn.RingGroupFlow.RingGroupFlow), Flow(hunt));
            Assert.Null(Flow(paging));
            Assert.Equal(typeof(CallFlowCore.BuiltIn.SharedParkingFlow.SharedParkingFlow), Flow(shared));
            Assert.Null(Flow(park));
            Assert.Equal(typeof(CallFlowCore.BuiltIn.IVRFlow.IVRFlow), Flow(ivr));
            Assert.Equal(typeof(CallFlowCore.BuiltIn.SpecialMenuFlow.SpecialMenuFlow), Flow(menu));

            // a ring group turned into a paging group loses its flow
            var stored = (RingGroup)PhoneSystem.Root.GetDNByNumber(hunt.Number);
            stored.RingStrategy = StrategyType.Paging;
            stored.Save();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (Flow(hunt) != null && DateTime.UtcNow < until)
                Thread.Sleep(100);
            Assert.Null(Flow(hunt));
        }
        finally
        {
            foreach (var dn in made)
                PhoneSystem.Root.GetByID<DN>(dn.ID)?.Delete();
            foreach (var dn in made)
                CallFlow.ScriptingHost.RemoveBuiltInScript(dn.Number);
        }
    }

    [Fact]
    public void A_call_on_a_hunt_ring_group_rings_its_member_on_behalf_of_the_group()
    {
        var n = Interlocked.Add(ref next, 10);
        var callId = 800000 + n;
        var dialog = "dlg-" + Guid.NewGuid().ToString("N");
        var since = DateTime.UtcNow.AddSeconds(-1);
        var tenant = PhoneSystem.Root.GetTenant();
        var member = tenant.CreateExtension($"6{n + 5}");
        member.Save();
        var rg = tenant.CreateRingGroup($"6{n + 6}");
        rg.RingStrategy = StrategyType.Hunt;
        rg.RingTime = 20;
        rg.Members = [member];
        // no time-based override at any hour: the members are rung
        var ring = new DestinationStruct(DestinationType.Reject, null);
        rg.OfficeHoursRoute = ring;
        rg.OutOfOfficeHoursRoute = ring;
        rg.BreakTimeRoute = ring;
        rg.HolidaysRoute = ring;
        rg.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            var caller = new ActiveConnection { CallID = callId, CallConnectionID = 1, ExternalParty = "5550100", Status = ConnectionStatus.Talking };
            caller.Save();
            made.Add(caller);
            var dialogue = PhoneSystem.Root.CreateStatistics("S_QCALLDIALOG", dialog);
            dialogue.update();
            made.Add(dialogue);
            var leg = new ActiveConnection
            {
                CallID = callId, CallConnectionID = 2, InternalParty = PhoneSystem.Root.GetDNByNumber(rg.Number),
                Status = ConnectionStatus.Talking, PartyConnectionID = caller.ID, LastChangeStatus = DateTime.UtcNow,
            };
            leg["sip_dialog_set_id"] = dialog;
            leg.Save();
            made.Add(leg);

            var until = DateTime.UtcNow.AddSeconds(20);
            CoreCommand route = null;
            while (route == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
                route = PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "RouteTo" && c.Args.GetValueOrDefault("callid") == callId.ToString());
            }
            Assert.NotNull(route);
            Assert.Equal(member.Number, route.Args["internal"]);
            Assert.Equal("20", route.Args["timeout"]);
            Assert.Equal(nameof(SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.NoAnswer), route.Args["reason"]);
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetByID<DN>(rg.ID)?.Delete();
            PhoneSystem.Root.GetByID<DN>(member.ID)?.Delete();
        }
    }

    /// <summary>A call on the DN as the core reports it: the caller's leg, the media dialogue and the leg on the DN.</summary>
    internal static ActiveConnection RaiseCall(DN dn, int callId, List<OMObject> made, Action<ActiveConnection> configure = null)
    {
        var dialog = "dlg-" + Guid.NewGuid().ToString("N");
        var caller = new ActiveConnection { CallID = callId, CallConnectionID = 1, ExternalParty = "5550100", Status = ConnectionStatus.Talking };
        caller.Save();
        made.Add(caller);
        var dialogue = PhoneSystem.Root.CreateStatistics("S_QCALLDIALOG", dialog);
        dialogue.update();
        made.Add(dialogue);
        var leg = new ActiveConnection
        {
            CallID = callId, CallConnectionID = 2, InternalParty = dn,
            Status = ConnectionStatus.Talking, PartyConnectionID = caller.ID, LastChangeStatus = DateTime.UtcNow,
        };
        leg["sip_dialog_set_id"] = dialog;
        configure?.Invoke(leg);
        leg.Save();
        made.Add(leg);
        return leg;
    }

    [Fact]
    public void A_call_on_an_ivr_without_a_time_based_route_is_handed_to_the_ivr_service()
    {
        var n = Interlocked.Add(ref next, 10);
        var since = DateTime.UtcNow.AddSeconds(-1);
        var ivr = PhoneSystem.Root.GetTenant().CreateIVR($"6{n + 7}");
        var ring = new DestinationStruct(DestinationType.Reject, null);
        ivr.OfficeHoursRoute = ring;
        ivr.OutOfOfficeHoursRoute = ring;
        ivr.BreakTimeRoute = ring;
        ivr.HolidaysRoute = ring;
        ivr.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            var leg = RaiseCall(PhoneSystem.Root.GetDNByNumber(ivr.Number), 810000 + n, made);

            var until = DateTime.UtcNow.AddSeconds(20);
            CoreCommand proceed = null;
            while (proceed == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
                proceed = PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "service-call"
                    && c.Args.GetValueOrDefault("dn") == ivr.Number && c.Args.GetValueOrDefault("method") == "proceed");
            }
            Assert.NotNull(proceed);
            Assert.Equal(leg["sip_dialog_set_id"], proceed.Args["sip_dialogue_id"]);
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetByID<DN>(ivr.ID)?.Delete();
        }
    }

    [Fact]
    public void A_call_parked_on_a_shared_park_returns_to_the_extension_that_parked_it_after_the_pickup_timeout()
    {
        var n = Interlocked.Add(ref next, 10);
        var since = DateTime.UtcNow.AddSeconds(-1);
        var tenant = PhoneSystem.Root.GetTenant();
        var parker = tenant.CreateExtension($"6{n + 8}");
        parker.Save();
        var park = tenant.CreateParkExtension($"SP{n + 8}");
        park.SetProperty("PARK_AUTOPICKUP", "1");
        park.SetProperty("PARK_TIMEOUT_PICKUP", "1");
        park.SetProperty("PARK_TIMEOUT_DESTINATION", "PO");
        park.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            var callId = 820000 + n;
            var dialog = "dlg-" + Guid.NewGuid().ToString("N");
            var caller = new ActiveConnection { CallID = callId, CallConnectionID = 1, ExternalParty = "5550100", Status = ConnectionStatus.Talking };
            caller.Save();
            made.Add(caller);
            var dialogue = PhoneSystem.Root.CreateStatistics("S_QCALLDIALOG", dialog);
            dialogue.update();
            made.Add(dialogue);
            var leg = new ActiveConnection
            {
                CallID = callId, CallConnectionID = 2, InternalParty = PhoneSystem.Root.GetDNByNumber(park.Number),
                Status = ConnectionStatus.Talking, PartyConnectionID = caller.ID, LastChangeStatus = DateTime.UtcNow,
                ReferredByDN = new DNRef(parker.Number),
            };
            leg["sip_dialog_set_id"] = dialog;
            leg.Save();
            made.Add(leg);

            var until = DateTime.UtcNow.AddSeconds(20);
            CoreCommand route = null;
            while (route == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
                route = PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "RouteTo" && c.Args.GetValueOrDefault("callid") == callId.ToString());
            }
            Assert.NotNull(route);
            Assert.Equal(nameof(DestinationType.Boomerang), route.Args["to"]);
            Assert.Equal(parker.Number, route.Args["internal"]);
            // the caller heard music on hold meanwhile
            Assert.Contains(PhoneSystem.Root.GetAll<CoreCommand>(), c => c.Time >= since && c.Name == "service-call"
                && c.Args.GetValueOrDefault("dn") == park.Number && c.Args.GetValueOrDefault("sip_dialog_id") == dialog);
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetByID<DN>(park.ID)?.Delete();
            PhoneSystem.Root.GetByID<DN>(parker.ID)?.Delete();
        }
    }

    [Fact]
    public void A_call_on_a_group_with_a_custom_redirect_goes_to_its_operator_until_the_override_expires()
    {
        var n = Interlocked.Add(ref next, 10);
        var since = DateTime.UtcNow.AddSeconds(-1);
        var group = PhoneSystem.Root.GetTenant().CreateGroup("Entrance " + n, []);
        group.AllowCallService = true;
        group.CurrentGroupHours = GroupHoursMode.CustomPromptAndRedirect;
        group.OverrideExpiresAt = DateTime.Now.AddDays(1);
        group.CustomOperator = new DestinationStruct(DestinationType.External, null, "5550155");
        group.DisableCustomPrompt = true;
        group.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            var callId = 830000 + n;
            RaiseCall(PhoneSystem.Root.GetByID<DN>(group.ID), callId, made);

            var until = DateTime.UtcNow.AddSeconds(20);
            CoreCommand route = null;
            while (route == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
                route = PhoneSystem.Root.GetAll<CoreCommand>().FirstOrDefault(c => c.Time >= since && c.Name == "RouteTo" && c.Args.GetValueOrDefault("callid") == callId.ToString());
            }
            Assert.NotNull(route);
            Assert.Equal("5550155", route.Args["external"]);
            Assert.Equal(nameof(SOLLAVEX.PBXAPI.CallControlAPI.DivertReason.DivertOverride), route.Args["reason"]);
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetByID<DN>(group.ID)?.Delete();
        }
    }

    [Fact]
    public void A_call_whose_leg_and_dialogue_are_gone_is_terminated_and_frees_its_park()
    {
        var n = Interlocked.Add(ref next, 10);
        var since = DateTime.UtcNow.AddSeconds(-1);
        var tenant = PhoneSystem.Root.GetTenant();
        var parker = tenant.CreateExtension($"6{n + 9}");
        parker.Save();
        var park = tenant.CreateParkExtension($"SP{n + 9}");
        park.Save();
        var made = new List<OMObject>();
        using var service = new ScriptingService(PhoneSystem.Root, NullLoggerFactory.Instance);
        try
        {
            ActiveConnection Park(int callId, List<OMObject> list)
            {
                return RaiseCall(PhoneSystem.Root.GetByID<DN>(park.ID), callId, list, leg => leg.ReferredByDN = new DNRef(parker.Number));
            }
            bool OnHold(ActiveConnection leg)
            {
                var until = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < until)
                {
                    if (PhoneSystem.Root.GetAll<CoreCommand>().Any(c => c.Time >= since && c.Name == "service-call"
                        && c.Args.GetValueOrDefault("sip_dialog_id") == leg["sip_dialog_set_id"]))
                        return true;
                    Thread.Sleep(100);
                }
                return false;
            }

            var first = new List<OMObject>();
            Assert.True(OnHold(Park(840000 + n, first)));
            // the park is taken: a second call is refused while the first is held
            var busy = new List<OMObject>();
            Assert.False(OnHold(Park(840001 + n, busy)));
            foreach (var o in Enumerable.Reverse(busy))
                o.Delete();

            // the first call's leg and dialogue go: it is terminated and the park is free again
            foreach (var o in Enumerable.Reverse(first))
                o.Delete();
            Assert.True(OnHold(Park(840002 + n, made)));
        }
        finally
        {
            foreach (var o in Enumerable.Reverse(made))
                if (PhoneSystem.Root.GetByID<OMObject>(o.ID) != null)
                    o.Delete();
            PhoneSystem.Root.GetByID<DN>(park.ID)?.Delete();
            PhoneSystem.Root.GetByID<DN>(parker.ID)?.Delete();
        }
    }
}
