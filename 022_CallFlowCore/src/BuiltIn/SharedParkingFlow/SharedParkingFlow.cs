/*
 * Holds one call per shared park extension. StartAsync rejects calls that have no referrer or
 * whose park number is already in the static map, then plays hold music and awaits
 * ProcessAutoPickup. ProcessAutoPickup waits the configured timeout, then routes the call to the
 * target chosen by GetDestinationStruct, and starts the wait again whenever routing fails.
 * Termination removes the map entry and cancels the wait, which ends StartAsync through
 * TaskCanceledException.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CallFlow;
//using CallFlow.Utils;
//using CallFlowCore.Contracts;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;


namespace CallFlowCore.BuiltIn.SharedParkingFlow;

public class SharedParkingFlow : ScriptBase<SharedParkingFlow>
{
    /// <summary>
    /// Shared by every instance, so each park number holds at most one call at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ICall> parkedCalls = new();

    private PhoneSystem ps;

    /// <summary>
    /// "PO" returns to an internal referrer. A "V" prefix followed by a ring group, queue or
    /// extension number gives Overflow. Any other existing non-park DN number is used directly. An
    /// unknown number is dialled as a raw number unless the setting is "PO". For example, "1234"
    /// with no such DN gives DnTypeNumber "1234", and a null setting gives None.
    /// </summary>
    private DestinationStruct GetDestinationStruct(DN referredBy)
    {
        string destinationString = MyCall.DN.GetPropertyValue("PARK_TIMEOUT_DESTINATION");

        try
        {
            int autoUnparkingBehaviour;

            if (destinationString == "PO")
            {
                if (referredBy is not (null or ExternalLine or SpecialMenu or ParkExtension))
                {
                    return new(referredBy) { To = DestinationType.Boomerang };
                }

                // Values 0 and 1 mark the "PO" case, and 2 and 3 mark any other setting. Only 3
                // allows a raw-number fallback.
                autoUnparkingBehaviour = 0;
            }
            else if (destinationString is null)
            {
                return new(DestinationType.None, number: "");
            }
            else
            {
                autoUnparkingBehaviour = 2;
            }

            if (destinationString.StartsWith('V'))
            {
                var dn = ps.GetDNByNumber(destinationString[1..]);

                if (dn is RingGroup or Queue or Extension)
                {
                    return new(DestinationType.Overflow, dn);
                }
            }

            if (autoUnparkingBehaviour == 0)
            {
                autoUnparkingBehaviour = 1;
            }
            else if (autoUnparkingBehaviour == 2)
            {
                autoUnparkingBehaviour = 3;
            }

            var snapshotDestination = ps.GetDNByNumber(destinationString);

            if (snapshotDestination is not null and not ParkExtension)
            {
                return new(snapshotDestination);
            }
            else if (autoUnparkingBehaviour == 3)
            {
                if (!string.IsNullOrWhiteSpace(destinationString))
                {
                    return new(DestinationType.DnTypeNumber, number: destinationString);
                }
            }

            return new(DestinationType.None, number: "");
        }
        catch (Exception ex)
        {
            // Failures are logged and turned into None, which makes the park manual-only.
            MyCall.Error($"Malformed or unsupported auto-unpark destination: {ex}");
            return new(DestinationType.None, number: "");
        }
    }

    private async Task<CallControlResult> ProcessAutoPickup(ParkExtension sp, CancellationToken token)
    {
        // The timeout is the PARK_TIMEOUT_PICKUP value in seconds, but only when this park has
        // PARK_AUTOPICKUP "1". Otherwise, or when the value doesn't parse, it is 0. For example,
        // "45" with autopickup "1" gives 45 s, and the same value without autopickup gives 0.
        var to = TimeSpan.FromSeconds(int.TryParse(MyCall.DN.GetPropertyValue("PARK_TIMEOUT_PICKUP") is { } v1 && sp.GetPropertyValue("PARK_AUTOPICKUP") == "1" ? v1 : "0", out int ii) ? ii : 0);

        using var referredBy = MyCall.ReferredByDN?.GetFullSnapshot();
        var returnTo = GetDestinationStruct(referredBy);

        // A zero timeout or a missing target both collapse to None.
        if (to == default || returnTo.To == DestinationType.None)
        {
            MyCall.Trace("Only manual pickup from {0}", MyCall.DN);

            returnTo.To = DestinationType.None;
        }

        // With no target, the wait becomes one day instead of zero.
        to = returnTo.To == DestinationType.None ? TimeSpan.FromDays(1) : to;

        // Each OperationFailed from routing restarts the full wait and keeps the call held.
        // Success returns the routing result. Cancellation skips the NotOnCanceled continuation,
        // so the awaited chain throws TaskCanceledException out to StartAsync.
        while (true)
        {
            try
            {
                return await Task.Delay(to, token)
                    .ContinueWith(x =>
                    {
                        MyCall.Trace("{0} - automatic redirection of the call from {1}.{2} to '{3}'",
                                        MyCall.DN,
                                        MyCall.Caller?.CallerID,
                                        MyCall.Caller?.DN,
                                        returnTo);

                        return CallControlAPI.RouteToAsync(MyCall, new RouteRequest
                        {
                            RouteTarget = returnTo,
                            TimeOut = TimeSpan.FromSeconds(30)
                        });
                    }, TaskContinuationOptions.NotOnCanceled)
                    .Unwrap();
            }
            catch (OperationFailed ofe)
            {
                MyCall.Trace("Automatic redirection failed: {0}", ofe.TheResult);
                MyCall.Trace("Continue hold call from {0}({1}) on {2}", MyCall.Caller?.CallerID, MyCall.Caller?.DN, MyCall.DN);
            }
        }
    }

    public override async Task<bool> StartAsync()
    {
        ps = MyCall.PS as PhoneSystem;

        CallControlResult cres = null;
        DN referredBy = null;
        ParkExtension thisPark = null;
        string callerId = "";
        DN callingPhone = null;
        bool result = true;

        try
        {
            referredBy = MyCall.ReferredByDN?.GetFullSnapshot();

            // These clones are taken once and reused by every trace and the final log line.
            thisPark = ((IOMSnapshot)MyCall.DN)?.Clone() as ParkExtension;

            callerId = MyCall.Caller?.CallerID;
            callingPhone = (((IOMSnapshot)MyCall.Caller?.DN)?.Clone()) as DN;

            MyCall.Trace("Parked call from {0}({1}) on {2}", callerId, callingPhone, thisPark);

            if (referredBy is null)
            {
                MyCall.Trace("{0} rejects call from {1}. Reason: No referrer specified", thisPark, callingPhone);
                return false;
            }

            // TryAdd fails when another call already holds this park number.
            if (!parkedCalls.TryAdd(thisPark.Number, MyCall))
            {
                MyCall.Trace("{0} is busy. Parking request from {1} for {2}({3}) has been rejected", thisPark, referredBy, callerId, callingPhone);
                return false;
            }

            var cancelationToken = new CancellationTokenSource();

            // The handler is registered only after the slot is taken. It removes the entry only if
            // the entry still maps to this call, then cancels the pending wait.
            MyCall.OnTerminated += () =>
            {
                parkedCalls.TryRemove(new(thisPark.Number, MyCall));

                cancelationToken.Cancel();
            };

            // Hold music starts only after media is assured, preferring PARK_MOH_SOURCE over
            // MUSICONHOLDFILE. If AssureMedia does not run to completion, the continuation is
            // cancelled and surfaces as TaskCanceledException.
            cres = await MyCall.AssureMedia()
                .ContinueWith(x =>
                {
                    if (!string.IsNullOrWhiteSpace(ps.GetParameterValue("PARK_MOH_SOURCE")))
                    {
                        MyCall.SetBackgroundAudio(true, ps.GetParameterValue("PARK_MOH_SOURCE"));
                    }
                    else
                    {
                        MyCall.SetBackgroundAudio(true, ps.GetParameterValue("MUSICONHOLDFILE"));
                    }

                    return ProcessAutoPickup(thisPark, cancelationToken.Token);
                }, TaskContinuationOptions.OnlyOnRanToCompletion)
                .Unwrap();

        }
        catch (PBXIsNotConnected pbxni)
        {
            MyCall.Error($"Call control API is not available:\n{pbxni}");

            result = false;
        }
        catch (TaskCanceledException)
        {
            MyCall.Trace("Call was disconnected from parking place");
        }
        catch (Exception ex)
        {
            MyCall.Error($"Parking failure:\n{ex}");

            result = false;
        }
        finally
        {
            // Guarded so that a logging failure cannot throw out of the finally block.
            try
            {
                MyCall.Info("Call from {0}({1}) parked by {2} on {3} finished with result={4}",
                                    callerId,
                                    callingPhone,
                                    referredBy,
                                    thisPark,
                                    cres?.ToString() ?? "terminated");
            }
            catch (Exception trex)
            {
                MyCall.Error($"SharedParkingFlow finalize exception {trex}");
            }

            (referredBy as IDisposable)?.Dispose();
        }

        return result;
    }
}
