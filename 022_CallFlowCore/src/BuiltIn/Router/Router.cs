/*
 * Decides where an incoming call goes and then routes or diverts it there. StartAsync first gives
 * a trunk's "RUNSCRIPT" script the chance to take the call. It then loops: GetDestination picks
 * the next destination from the current DN and the current condition type, and StartAsync acts on
 * that destination. Busy, not-registered and no-caller-ID failures change the condition type and
 * run the loop again. Every destination is recorded in a list, which is used to detect diversion
 * loops and is logged at the end whether routing succeeded or failed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;
using static SOLLAVEX.PBXAPI.CallControlAPI;

// ReSharper disable PossibleNullReferenceException
namespace CallFlowCore.BuiltIn.Router;
using CallFlow;

using System;

public class Router : CallFlow.ScriptBase<Router>
{
    /// <summary>
    /// Returns true and fills destination when some rule applies to dn under the current fwdType,
    /// and returns false when nothing applies, which ends the caller's loop. Because fwdType and
    /// destination are passed by ref, the caller sees the condition type and target the rule
    /// produced. theRule is set only when a trunk inbound rule matched.
    /// </summary>
    private bool GetDestination(DN dn, string DID, string callerID, DN callerDN, ref RuleConditionType fwdType,
        ref DestinationStruct destination, out ExternalLineRule theRule)
    {
        theRule = null;
        if (dn == null)
            return false;

        // Extensions are checked in a fixed order: exceptions, then away routing, then ordinary
        // forwarding, then ringing the extension itself. The first step that yields a destination
        // wins.
        if (dn is Extension myDN)
        {
            var ti = CommonRoutingExtensions.GetTimeBasedRoutingInfo(dn);

            MyCall.Info("Extension routing info:\n{0}", $"DN={dn}\n{ti}");

            // 1. check exceptions
            if (fwdType == RuleConditionType.NoAnswerRouting)
            {
                // Exceptions are checked only on the first pass (NoAnswerRouting), so a retry
                // after a busy or unregistered result skips them.
                var ex = myDN.CheckExceptions(ti.now, callerID, callerDN);
                if (ex != null)
                {
                    destination.CopyFrom(ex);
                    // An exception that resolves to ringing the extension keeps NoAnswerRouting as
                    // the condition, so a later busy result can still reach the normal forwarding
                    // rules. Any other exception target marks the condition as ExceptionProfile.
                    if (destination.To == DestinationType.InternalUseDestination)
                        destination.Internal = myDN;
                    else
                    {
                        // A voicemail target with no owner is given this extension, so the caller
                        // reaches its own mailbox.
                        if (destination.To == DestinationType.VoiceMail && destination.Internal == null)
                            destination.Internal = myDN;
                        fwdType = RuleConditionType.ExceptionProfile;
                    }
                    return true;
                }
            }

            // 2. away routing
            if (ti.reason == DivertReason.OffNormalTime)
            {
                // An active profile override takes precedence over the current profile when
                // choosing the away route.
                var prof = myDN.IsOverrideActiveNow ? myDN.CurrentProfileOverride : myDN.CurrentProfile;
                var ar = prof.AwayRoute;
                if (ar != null)
                {
                    // Callers on an external line get the External branch and everyone else gets
                    // the Internal branch. If OutOfHoursInactive is set, the AllHours target is
                    // used instead of the out-of-office one.
                    HoursDestination originalTarget = callerDN is ExternalLine ? ar.External : ar.Internal;
                    destination.CopyFrom(originalTarget.OutOfHoursInactive
                        ? originalTarget.AllHours
                        : originalTarget.OutOfOfficeHours);
                    if (destination.To == DestinationType.VoiceMail && destination.Internal == null)
                        destination.Internal = myDN;
                    return true;
                }
            }

            // Ordinary forwarding is looked up for whichever condition is current, for example
            // Busy after a failed ring.
            var directDestination = myDN.CheckForwarding(ti.now, fwdType, callerID, callerDN);
            if (directDestination != null)
            {
                destination.CopyFrom(directDestination);
                if (destination.To == DestinationType.VoiceMail && destination.Internal == null)
                    destination.Internal = myDN;
                return true;
            }

            // With no rule under NoAnswerRouting, the extension itself is rung. Under any other
            // condition the method falls through and returns false.
            if (fwdType == RuleConditionType.NoAnswerRouting)
            {
                destination = new DestinationStruct(DestinationType.InternalUseDestination, myDN);
                return true;
            }
        }
        else if (fwdType == RuleConditionType.NoAnswerRouting)
        {
            // Non-extension DNs are resolved only on the first pass. Trunks go through their
            // inbound rules, and any other DN type becomes its own destination.
            if (dn is ExternalLine externalLine)
            {
                // Rules are tried in list order, and the first one that matches decides the
                // destination.
                foreach (var r in externalLine.RoutingRules)
                {
                    // An InboundData rule matches the DID exactly, or by suffix when its data
                    // starts with '*' ("*100" matches DID "5550100"). A CallerId rule matches if
                    // any comma-separated entry matches the caller ID.
                    var match =
                        r.Conditions.Condition.Type == RuleConditionType.InboundData &&
                        (r.Data == DID || (r.Data.StartsWith('*') &&
                                           DID.EndsWith(r.Data[1..], StringComparison.Ordinal))) ||
                        r.Conditions.Condition.Type == RuleConditionType.CallerId &&
                        r.Data.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .Any(
                                x =>
                                {
                                    // A lone "*" matches every caller, and any other entry without
                                    // wildcards must equal the caller ID exactly.
                                    if (
                                        x == "*" ||
                                        x == callerID)
                                        return true;

                                    // The entry "*123" matches caller IDs ending in "123", and
                                    // "555*" matches those starting with "555". For an entry like
                                    // "*12*", both edge checks compare text that still contains a
                                    // '*', so only the Contains check on "12" can match it.
                                    if (x.StartsWith('*') && callerID.EndsWith(x[1..], StringComparison.Ordinal))
                                        return true;

                                    if (x.EndsWith('*') && callerID.StartsWith(x[..^1], StringComparison.Ordinal))
                                        return true;

                                    if (x.StartsWith('*') && x.EndsWith('*') &&
                                        callerID.Contains(x[1..^1]))
                                        return true;

                                    // Any other entry is treated as a range "low-high". Both
                                    // bounds must have the same length as the caller ID, and
                                    // ordinal comparison keeps the caller ID within them. For
                                    // example, "5550-5559" matches "5553" but not "555" or
                                    // "55530".
                                    var range = x.Split("-",
                                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                                    if (range.Length != 2)
                                        return false;

                                    return range[0].Length == callerID.Length &&
                                           range[1].Length == callerID.Length && string
                                               .CompareOrdinal(range[0], callerID) <= 0 &&
                                           string.CompareOrdinal(range[1], callerID) >= 0;
                                });
                    // Unconditional rules match regardless of DID or caller ID. The rule's
                    // condition type becomes fwdType, and its office-hours destination is always
                    // the one used.
                    if (match || r.Conditions.Condition.Type == RuleConditionType.Unconditional)
                    {
                        theRule = r;
                        fwdType = r.Conditions.Condition.Type;
                        destination.CopyFrom(r.ForwardDestinations.OfficeHoursDestination);
                        return true;
                    }
                }
            }
            else
            {
                // Any other DN type, such as a queue or ring group, becomes the destination as it
                // is.
                destination = new DestinationStruct(dn);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Carries the destinations tried so far and the one requested again, so the failure log shows
    /// the whole chain.
    /// </summary>
    private class DiversionLoopException : Exception
    {
        public DiversionLoopException(string message) : base(message)
        {
        }

        public List<DestinationStruct> DiversionPath { get; init; }
        public DestinationStruct UnreachableDestination { get; init; }

        public override string ToString() =>
            $"{Message}\nUnreachable:{UnreachableDestination}\nDivertionPath:\n{GetForwardingString(DiversionPath)}";
    }

    /// <summary>
    /// Puts each destination on its own line, indented four spaces. An empty list yields only the
    /// indent.
    /// </summary>
    private static string GetForwardingString(List<DestinationStruct> forwarding)
    {
        return "    " + string.Join("\n    ", forwarding.ToArray());
    }

    /// <summary>
    /// Returns true when the call was handed off or routing ended without error, and false when any
    /// exception reached the outer handlers. Either way, the finally block logs the path taken.
    /// </summary>
    public override async Task<bool> StartAsync()
    {
        // The PhoneSystem is needed only to read the ROUTER_SET_ROUTEPOINT_ONBEHALF parameter
        // further down.
        var ps = MyCall.PS as PhoneSystem;
        var forwarding = new List<DestinationStruct>();

        var success = true;
        CallControlResult result = null;
        try
        {
            // If the user creates custom script to handle incoming calls
            // then this script will be executed and the standard call flow
            // will be aborted
            var calledDN = MyCall.RouteTarget?.GetFullSnapshot();

            MyCall.Info("Incoming routing request on behalf of {0}", calledDN);
            // The script runs only for trunks that have the property set. It takes the call only
            // if it returns true, and a false result or an exception falls back to the inbound
            // rules.
            if (
                calledDN is ExternalLine &&
                calledDN.GetPropertyValue("RUNSCRIPT") is { } script)
            {
                MyCall.Info($"Trunk {calledDN} injects custom script {script}. Trying to execute");
                try
                {
                    if (await MyCall.Call(script))
                    {
                        MyCall.Info($"Call was intercepted by {script}");
                        return true;
                    }

                    MyCall.Info($"{script} returned call to standard external line routing");
                }
                catch (Exception e)
                {
                    MyCall.Info($"Failed to run {script}\n{e}\nContinue with inbound rule routing procedure");
                }
            }

            // For a trunk, the starting destination is the external number that was dialled. For
            // any other DN, it is the DN itself.
            var destination = calledDN is ExternalLine ? new DestinationStruct(DestinationType.External, null, MyCall.Caller.CalledNumber)
                : new DestinationStruct(calledDN);


            // Only this first-pass condition lets GetDestination check exceptions, trunk inbound
            // rules, and ringing the extension itself.
            var fwdType = RuleConditionType.NoAnswerRouting;

            while (this.GetDestination(calledDN, MyCall.Caller["inbound_did"], MyCall.Caller.CallerID,
                       MyCall.Caller.DN,
                       ref fwdType, ref destination,
                       out var rule))
            {
                // Uses DestinationStruct equality. Reaching a destination a second time, for
                // example busy forwarding back to an already tried extension, means the chain
                // would repeat forever, so it aborts instead.
                if (forwarding.Contains(destination))
                    throw new DiversionLoopException(
                        "Diversion loop detected. The specified destination cannot be reached and requested again")
                    {
                        DiversionPath = forwarding,
                        UnreachableDestination = destination
                    };


                forwarding.Add(destination);

                if (rule != null)
                    MyCall.Info($"DID={MyCall.Caller["inbound_did"]} CallerId={MyCall.Caller.CallerID}" +
                                $"intercepted by:\n [{rule.RuleName}] - {rule.Conditions.Condition.Type}({rule.Data})");

                MyCall.Info("Routing on behalf of {0}.{1} to {2}", calledDN, fwdType, destination);

                // Every handing-off branch returns right away. Only a failure on an internal ring
                // and unlisted destination types go back to GetDestination.
                switch (destination.To)
                {
                    case DestinationType.PARK:
                    {
                        // For a trunk whose gateway is ISDN, SimpleVoip or AdvancedVoIP, when the
                        // destination has no internal target, the call is sent back out to its
                        // inbound DID instead.
                        if (calledDN is Extension or ExternalLine &&
                            calledDN is ExternalLine && destination.Internal == null &&
                            ((ExternalLine)calledDN).Gateway?.Type is GatewayType.ISDN
                                or GatewayType.SimpleVoip or GatewayType.AdvancedVoIP)
                        {
                            // An answered call (Talking) must be routed with RouteToAsync, while
                            // an unanswered one can simply be diverted.
                            result = MyCall.Status is ConnectionStatus.Talking ?
                                await MyCall.RouteToAsync(new RouteRequest
                                {
                                    Destination = MyCall.Caller["inbound_did"],
                                    Reason = CallControlAPI.ReasonOf(fwdType)
                                }) :
                                await MyCall.DivertAsync(MyCall.Caller["inbound_did"], false, fwdType);
                            return true;
                        }

                        // When the parameter equals "1", a call to an extension that ends at a
                        // route point is routed on behalf of the extension's number, with a
                        // 180-second timeout.
                        if (destination.Internal is RoutePoint && calledDN is Extension &&
                            ps.GetParameterValue("ROUTER_SET_ROUTEPOINT_ONBEHALF") == "1")
                        {
                            result = await MyCall.RouteToAsync(
                                new RouteRequest
                                {
                                    OnBehalfOf = calledDN.Number,
                                    RouteTarget = destination,
                                    TimeOut = TimeSpan.FromSeconds(180),
                                    Reason = CallControlAPI.ReasonOf(fwdType)
                                }
                            );
                            return true;
                        }

                        result = MyCall.Status is ConnectionStatus.Talking
                            ? await MyCall.RouteToAsync((DestinationStruct)destination, 180, fwdType)
                            : await MyCall.DivertAsync((DestinationStruct)destination, fwdType);

                        return true;
                    }

                    // These service destinations are handed off in the same way as the PARK case:
                    // on behalf of the extension for route points, then route or divert by call
                    // status.
                    case DestinationType.External:
                    case DestinationType.Queue:
                    case DestinationType.ActiveReception:
                    case DestinationType.RingGroup:
                    case DestinationType.IvrMenu:
                    case DestinationType.Pin:
                    case DestinationType.Speaker:
                    case DestinationType.VR:
                    case DestinationType.VoiceMail:
                    case DestinationType.CHS:
                    case DestinationType.Voicemail_Email:
                        if (destination.Internal is RoutePoint && calledDN is Extension &&
                            ps.GetParameterValue("ROUTER_SET_ROUTEPOINT_ONBEHALF") == "1")
                        {
                            result = await MyCall.RouteToAsync(
                                new RouteRequest
                                {
                                    OnBehalfOf = calledDN.Number,
                                    RouteTarget = destination,
                                    TimeOut = TimeSpan.FromSeconds(180),
                                    Reason = CallControlAPI.ReasonOf(fwdType)
                                }
                            );
                            return true;
                        }


                        result = (MyCall.Status is ConnectionStatus.Talking)
                            ? await MyCall.RouteToAsync((DestinationStruct)destination, 180, fwdType)
                            : await MyCall.DivertAsync((DestinationStruct)destination, fwdType);
                        return true;
                    case DestinationType.InternalUseDestination:
                    {
                        // The ringing extension becomes the current DN, so a retry looks up that
                        // extension's own forwarding rules.
                        calledDN = destination.Internal;
                        var ext = calledDN as Extension;
                        var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                        // The ring timeout is the profile's NoAnswerTimeout, or 30 seconds when
                        // there is no profile.
                        var timeOut = profile?.NoAnswerTimeout ?? 30;


                        try
                        {
                            result = await MyCall.RouteToAsync((DestinationStruct)destination, timeOut);
                        }
                        catch (OperationFailed e)
                        {
                            result = e.TheResult;
                            // Retry reasons change the condition and loop again. For example,
                            // ImBusy sets Busy, and GetDestination then looks up busy forwarding
                            // for this extension. If no rule covers the new condition, the loop
                            // ends and success stays true.
                            switch (result?.Reason)
                            {
                                // The mailbox reasons break out of the switch and reach the
                                // rethrow, the same as any reason not listed here.
                                case CallControlResult.ReasonOfFailure.VMMailboxFull:
                                case CallControlResult.ReasonOfFailure.VR_No_Mailbox:
                                case CallControlResult.ReasonOfFailure.VR_Inactive:
                                    break;
                                case CallControlResult.ReasonOfFailure.NotRegistered:
                                    fwdType = RuleConditionType.NotRegistered;
                                    continue;
                                case CallControlResult.ReasonOfFailure.NotReached:
                                case CallControlResult.ReasonOfFailure.PureBusy:
                                case CallControlResult.ReasonOfFailure.ImBusy_REFER_REJECT:
                                case CallControlResult.ReasonOfFailure.ImBusy:
                                    fwdType = RuleConditionType.Busy;
                                    continue;
                                case CallControlResult.ReasonOfFailure.NoCallerDNConfigured:
                                    fwdType = RuleConditionType.NoCallerId;
                                    continue;
                                // A caller who hangs up during ringing ends routing as a success.
                                case CallControlResult.ReasonOfFailure.RequestorHangedUp:
                                    return true;
                            }

                            // The rethrown failure is caught by the OperationFailed handler below,
                            // which marks routing as failed.
                            throw;
                        }


                        return true;
                    }
                    // The general handler catches this exception, so these destination types end
                    // routing as failed.
                    case DestinationType.Preset:
                    case DestinationType.Forward:
                        throw new NotSupportedException($"The destination {destination} is not supported in this version");
                    // Other destination types rerun the lookup with the same DN and condition. If
                    // the same destination comes back, the loop check stops it.
                    default:
                        continue;
                }
            }
        }
        catch (DiversionLoopException ex)
        {
            MyCall.Error("Route failed:\n{0}", ex);
            success = false;
        }
        catch (PBXIsNotConnected ex)
        {
            MyCall.Error("Route failed:\n{0}", ex);
            success = false;
        }
        catch (OperationFailed ex)
        {
            MyCall.Error("Route failed:\n{0}", ex);
            success = false;
        }
        catch (AggregateException ex)
        {
            // Only the inner exception is logged for aggregated failures.
            MyCall.Error("Route failed:\n{0}", ex.InnerException);
            success = false;
        }
        catch (Exception ex)
        {
            MyCall.Error("Route failed:\n{0}", ex);
            success = false;
        }
        finally
        {
            // The summary is written on every exit, including the script-intercept return. Its own
            // errors are caught here, so the result set in the try or catch blocks is still
            // returned.
            try
            {
                MyCall.Info(
                    "Call routing from {0}({1}) on behalf of {2} is {3} with forwarding:\n{4}\nlastrouting result {5}",
                    MyCall?.Caller?.DN, MyCall?.Caller?.CallerID,
                    MyCall?.RouteTarget,
                    success ? "Succeeded" : "Failed",
                    GetForwardingString(forwarding), result);
            }
            catch (Exception ex)
            {
                MyCall.Error("RouterFlow finalize exception {0}", ex);
            }
        }

        // Returns false only if one of the catch blocks ran.
        return success;
    }
}
