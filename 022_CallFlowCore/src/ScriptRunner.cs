/*
 * Tracks calls on the phone system's routing points, groups, ring groups, parking and voice-menu
 * numbers and binds each call to a script instance. The constructor subscribes three event
 * listeners, builds the MyDNs cache of handled numbers, compiles or registers every script through
 * VerifyScript, and then rebuilds state from connections and dialogues that already exist.
 * updateConnection and updateDialogue merge connection and dialogue events into one CallPair in
 * myPairs, keyed by SIP dialog set id or dialogue name. The pair's script starts once a connection
 * is present, and the matching remove methods end the pair when both halves are gone. VerifyScript
 * keeps the compilation properties in step with MyDNs and restores the last working code when a
 * compile fails.
 */
using CallFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;

namespace CallFlowCore
{
    /// <summary>
    /// Owns the call state for all handled numbers and must be disposed to detach from the
    /// listeners and from the static scripting-host event.
    /// </summary>
    class ScriptRunner : IDisposable
    {
        readonly Microsoft.Extensions.Logging.ILogger logger;
        /// <summary>
        /// Maps DN ID to the last script code accepted or tried for that DN, or to null for numbers
        /// served by a built-in flow; the presence of a key is what HasDN treats as a handled
        /// number.
        /// </summary>
        readonly ConcurrentDictionary<int, string> MyDNs;
        readonly IPhoneSystem ps;
        readonly Microsoft.Extensions.Logging.ILoggerFactory loggerFactory;
        /// <summary>
        /// One pair per SIP dialog: connection events key it by sip_dialog_set_id and dialogue
        /// events by GetName(), so both halves of a call meet in the same entry.
        /// </summary>
        readonly ConcurrentDictionary<string, CallPair> myPairs = new ConcurrentDictionary<string, CallPair>();
        /// <summary>
        /// Groups pairs by call ID. A pair is added only when a second update for its dialog
        /// arrives, and removeConnection drops the call ID once its list is empty.
        /// </summary>
        readonly ConcurrentDictionary<int, System.Collections.Generic.List<CallPair>> myCalls = new ConcurrentDictionary<int, List<CallPair>>();

        /// <summary>
        /// Route points with these numbers are kept out of MyDNs, so HasDN is false for them and
        /// their connections are not paired. VerifyScript only resets their compilation properties
        /// to the succeeded state.
        /// </summary>
        readonly HashSet<string> excludeFromHandling = new HashSet<string>() { "EndCall", "IVRForward", "MakeCall", "PlayFile", "RecordFile", "HotDeskIVR", "DialCode" };
        bool ExcludeFromHandling(DN dn) => excludeFromHandling.Contains(dn.Number);

        readonly PsTypeEventListener<ActiveConnection> ConnectionListener = new PsTypeEventListener<ActiveConnection>("CONNECTION");
        readonly PsTypeEventListener<Statistics> StatisticsListener = new PsTypeEventListener<Statistics>("S_QCALLDIALOG");
        readonly PsTypeEventListener<DN> DNListener = new PsTypeEventListener<DN>("DN");
        /// <summary>
        /// The listener handlers read MyDNs and ps, which are assigned further down in this
        /// constructor.
        /// </summary>
        public ScriptRunner(IPhoneSystem ps_in, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger("_BRIVOLIA.ScriptRunner");

            // A static event, so Dispose must unsubscribe it or the host keeps this instance
            // reachable.
            CallFlow.ScriptingHost.OnScriptInstanceCount += ScriptInstanceCountChanged;

            // Both the add and update callbacks route to updateConnection. The filter admits
            // connections on handled DNs and also connections on other DNs that belong to a call
            // already in myCalls; a missing DN or call falls back to ID 0.
            ConnectionListener.SetTypeHandler(
                x => updateConnection(x),
                x => updateConnection(x),
                (x, y) => removeConnection(x),
                x => HasDN(x?.DN?.ID ?? 0) || HasCall(x?.CallID ?? 0),
                null
                );

            // No filter is given, so every dialogue statistic reaches updateDialogue and gets a
            // pair in myPairs even before any connection is known.
            StatisticsListener.SetTypeHandler(
                x => updateDialogue(x),
                x => updateDialogue(x),
                (x, y) => removeDialogue(x),
                null,
                null
                );

            // The DN filter admits any route point, group, IVR, ring group or park extension, not
            // only numbers already in MyDNs. This lets newly created or reconfigured numbers reach
            // VerifyScript, and deletions reach RemoveScript.
            DNListener.SetTypeHandler(
                x => VerifyScript(x),
                x => VerifyScript(x),
                (x, y) => RemoveScript(x, y),
                x => (HasDN(x?.ID ?? 0)) || (x is SOLLAVEX.Configuration.Group) || (x is SOLLAVEX.Configuration.IVR) || (x is SOLLAVEX.Configuration.RoutePoint rp) || (x is RingGroup) || (x is ParkExtension) || (x is SpecialMenu),
                null);

            this.ps = ps_in;
            // Collects the candidate DNs: route points other than the excluded numbers, as
            // selected by Extract, plus every group, ring group, park extension and IVR.
            var ru = ps.GetAll<RoutePoint>().Extract(x => !ExcludeFromHandling(x)).Cast<DN>()
                    .Union(ps.GetAll<SOLLAVEX.Configuration.Group>())
                    .Union(ps.GetAll<RingGroup>())
                    .Union(ps.GetAll<ParkExtension>())
                    .Union(ps.GetAll<IVR>())
                    .Union(ps.GetAll<SpecialMenu>())
                    .ToArray();

            // Only route points carry script code here; every other type stores null, which still
            // makes HasDN true for it.
            MyDNs = new ConcurrentDictionary<int, string>(ru.ToDictionary(x => x.ID, y => (y as RoutePoint)?.ScriptCode));

            logger.LogInformation("Start with:\n    {Numbers}",
                string.Join("\n    ", ru.Select(x => x.Number))
                );

            // Keeps ROUTER, every DN with non-blank script code, and every group, ring group, park
            // extension or IVR. Non-ROUTER route points with blank code are skipped. For example,
            // a route point with empty code is left out, while an IVR passes because its null code
            // fails only the inner check.
            var ruscripted = ru.Where(x => x.Number == "ROUTER" || !(String.IsNullOrWhiteSpace((x as RoutePoint)?.ScriptCode) && !(x is SOLLAVEX.Configuration.Group || x is RingGroup || x is ParkExtension || x is IVR || x is SpecialMenu))
            );

            logger.LogInformation("Compiling scripts...");

            foreach (var u in ruscripted.Concat(ps.GetAll<RoutePoint>().Extract(x => ExcludeFromHandling(x))))
            {
                string targethint = null;
                try
                {
                    // Taken before VerifyScript so the error log can still name the DN if
                    // verification throws.
                    targethint = u.ToString();
                    VerifyScript(u, true);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to make initial verification of the script on {Failurereport}", targethint);
                }
            }
            logger.LogInformation("Compiling scripts finished");

            // constructing calls by established connections

            foreach (var rp in ru)
            {
                try
                {
                    foreach (var x in rp.GetActiveConnections())
                    {
                        try
                        {
                            // All participants of the call are replayed, not only the one on this
                            // DN, so that the other legs are seen through the HasCall path once
                            // the call is registered.
                            foreach (var con in ps.GetCallParticipants(x))
                            {
                                try
                                {
                                    updateConnection(con);
                                }
                                catch (Exception e)
                                {
                                    logger.LogError(e, "Failed to initialize existing connection ActiveConnection.{Id} on RoutePoint.{Number}", con?.ID.ToString() ?? "Undefined", rp?.Number ?? "Undefined");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Failed to initialize existing connections on RoutePoint.{Number}", rp?.Number ?? "Undefined");
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to initialize existing connections on RoutePoint.{Number}", rp?.Number ?? "Undefined");
                }
            }

            // constructing calls by dialogues

            foreach (var dialog in ps.InitializeStatistics("S_QCALLDIALOG"))
            {
                try
                {
                    updateDialogue(dialog);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to initialize existing dialogues {Name}", dialog?.GetName() ?? "Undefined");
                }
            }
        }


        /// <summary>
        /// Called for both new and changed connections. On a handled DN it merges the connection
        /// into the pair for its SIP dialog and starts or resumes the script; on any other DN it
        /// refreshes pairs already bound to the same call.
        /// </summary>
        public void updateConnection(ActiveConnection connection)
        {
            try
            {
                if (HasDN(connection.DN.ID))
                {
                    // The SIP dialog set id is the pairing key shared with updateDialogue.
                    var name = connection["sip_dialog_set_id"];
                    // A fresh pair is built on every event and used either as the new entry or
                    // only as a carrier whose connection is moved into an existing pair.
                    var newCallPair = new CallPair(ps, loggerFactory) { Connection = connection };

                    // Auto-answer pairs request an answer while still offered. If this was the
                    // first event for the dialog, no script is started here; the script starts on
                    // a later update for the same dialog.
                    if (newCallPair.AutoAnswer && connection.Status == ConnectionStatus.Offered)
                    {
                        logger.LogInformation("Requesting answer");

                        ps.ServiceCall(connection.DN.Number, new Dictionary<string, string>()
                        {
                            {"method", "answer" },
                            {"sip_dialog_id", connection["sip_dialog_set_id"] },
                        });
                    }

                    // TryAdd fails when a pair for this dialog already exists, created either by
                    // an earlier connection event or by a dialogue.
                    if (!myPairs.TryAdd(name, newCallPair))
                    {
                        var OldCallPair = myPairs[name];

                        // Registers the existing pair under this call ID, adding it to the list
                        // only once even across repeated updates.
                        myCalls.AddOrUpdate(connection.CallID,
                            x => { logger.LogInformation("Added new call {CallID} with connection on {DN}", connection.CallID, connection.DN); return new List<CallPair>(1) { OldCallPair }; },
                            (x, y) => { if (!y.Contains(OldCallPair)) { y.Add(OldCallPair); logger.LogInformation("Added another({Count} connection to call {CallID} on {DN}", y.Count, connection.CallID, connection.DN); } return y; });

                        // The connection moves into the stored pair, and the throwaway pair drops
                        // its reference so it is no longer tied to the live connection.
                        OldCallPair.Connection = newCallPair.Connection;
                        newCallPair.Connection = null;

                        // The first time a script is bound, GetInstance must return an instance.
                        // If it fails or throws, the call is dropped rather than left unhandled;
                        // if a handler already exists, Start is simply called again.
                        if (OldCallPair.CallHandler == null)
                        {
                            try
                            {
                                if (CallFlow.ScriptingHost.GetInstance(OldCallPair, OldCallPair.Connection.DN.Number) == null)
                                {
                                    throw new Exception("Failed to start script.");
                                }
                                OldCallPair.Start();
                            }
                            catch (Exception e)
                            {
                                OldCallPair.Connection.Drop(SOLLAVEX.Configuration.PhoneSystem.DropRingingAction.Drop);
                                logger.LogError(e, "Cannot process dialog update.");
                            }
                        }
                        else
                        {
                            OldCallPair.Start();
                        }

                    }
                    else if (!newCallPair.AutoAnswer)
                    {
                        if (newCallPair.CallHandler == null)
                        {
                            try
                            {
                                if (CallFlow.ScriptingHost.GetInstance(newCallPair, newCallPair.Connection.DN.Number) == null)
                                {
                                    throw new Exception("Failed to start script.");
                                }
                                newCallPair.Start();
                            }
                            catch (Exception e)
                            {
                                newCallPair.Connection.Drop(SOLLAVEX.Configuration.PhoneSystem.DropRingingAction.Drop);
                                logger.LogError(e, "Cannot process Connection update.");
                            }
                        }
                        else
                        {
                            newCallPair.Start();
                        }
                    }
                }
                else
                {
                    // Non-handled DN events only reach here through the HasCall filter, so the
                    // lookup normally succeeds.
                    if (myCalls.TryGetValue(connection.CallID, out var di))
                    {
                        foreach (var x in di)
                        {
                            if (x.CaptureCallerData())
                            {
                                // singleCall update only if SIP headers has been updated. Otherwise even an empty one may provoke script to start processing
                                x.Start();
                            }
                        }
                    }
                }
            }
            finally
            {
                logger.LogInformation("CallStorageSize={PairsCount}({CallsCount})", myPairs.Count, myCalls.Count);
            }
        }

        /// <summary>
        /// Merges a dialogue statistic into the pair for the same name. The script is started only
        /// when that pair already holds a connection; a dialogue with no connection is just stored.
        /// </summary>
        public void updateDialogue(Statistics dialog)
        {
            try
            {
                var name = dialog.GetName();
                var newCallPair = new CallPair(ps, loggerFactory) { qdialogue = dialog };

                // On first arrival the new pair is stored with only its dialogue, and the later
                // connection event for the same key completes it.
                if (!myPairs.TryAdd(name, newCallPair))
                {
                    var OldCallPair = myPairs[name];

                    // Logs how long after the connection's last status change the dialogue showed
                    // up, measured only on the dialogue's first arrival.
                    if (OldCallPair.qdialogue == null)
                    {
                        if (OldCallPair.Connection != null)
                        {
                            logger.LogDebug("{SipDialog} dialogue arrival delay {Delay}", name, DateTime.UtcNow - OldCallPair.Connection.LastChangeStatus);
                        }
                    }

                    OldCallPair.qdialogue = newCallPair.qdialogue;
                    newCallPair.qdialogue = null; // avoid removeDialogue on disposal

                    if (OldCallPair.Connection != null)
                    {
                        if (OldCallPair.CallHandler == null)
                        {
                            try
                            {
                                if (CallFlow.ScriptingHost.GetInstance(OldCallPair, OldCallPair.Connection.DN.Number) == null)
                                {
                                    throw new Exception("Failed to start script.");
                                }
                                OldCallPair.Start();
                            }
                            catch (Exception e)
                            {
                                OldCallPair.Connection?.Drop(SOLLAVEX.Configuration.PhoneSystem.DropRingingAction.Drop);
                                logger.LogError(e, "Cannot process dialog update");
                            }
                        }
                        else
                        {
                            // A running script is restarted and then given the new dialogue state
                            // through UpdateState.
                            OldCallPair.Start();
                            OldCallPair.UpdateState();
                        }
                    }
                }
            }
            finally
            {
                logger.LogInformation("CallStorageSize={PairsCount}({CallsCount})", myPairs.Count, myCalls.Count);
            }
        }

        /// <summary>
        /// Ends a pair only when its connection is already gone; otherwise it just clears the
        /// dialogue so removeConnection can end the pair later. removeConnection mirrors this, so
        /// whichever half leaves last terminates the pair.
        /// </summary>
        public void removeDialogue(Statistics dialog)
        {
            try
            {
                var name = dialog.GetName();

                if (myPairs.TryGetValue(name, out var di))
                {
                    // A recording still marked Started is switched to StatisticsRemoved so the
                    // pair knows the dialogue side has ended.
                    if (di.LocalRecordingState == LocalRecordingState.Started)
                    {
                        di.LocalRecordingState = LocalRecordingState.StatisticsRemoved;
                    }

                    if (di.Connection == null)
                    {
                        logger.LogInformation("FireTerminate and remove mapping for existing SIP dialogue {Id}", name);
                        di.FireTerminated();
                        myPairs.TryRemove(name, out _);
                    }
                    else
                    {
                        di.qdialogue = null;
                    }
                }
            }
            finally
            {
                logger.LogInformation("CallStorageSize={PairsCount}({CallsCount})", myPairs.Count, myCalls.Count);
            }
        }

        /// <summary>
        /// For a handled DN, removes the connection half of its pair and unlinks the pair from its
        /// call. For a connection on another DN of a tracked call, re-checks routing and caller
        /// data of the remaining pairs.
        /// </summary>
        public void removeConnection(ActiveConnection connection)
        {
            try
            {
                if (HasDN(connection.DN.ID))
                {
                    var name = connection["sip_dialog_set_id"];
                    logger.LogInformation("removeConnection on handled DN ({Id} on {ConnectionID}(C:{ConnectionCallID}.{ConnectionCallConnectionID})", name, connection.ID, connection.CallID, connection.CallConnectionID);

                    if (myPairs.TryGetValue(name, out var di))
                    {
                        // With no dialogue left the pair is terminated and forgotten; otherwise
                        // only its connection is cleared, and removeDialogue finishes the job.
                        if (di.qdialogue == null)
                        {
                            logger.LogInformation("FireTerminate and remove mapping for deleted SIP dialogue {Id}", name);
                            di.FireTerminated();
                            myPairs.TryRemove(name, out _);
                        }
                        else
                        {
                            di.Connection = null;
                        }

                        // The call ID entry is dropped when its last pair is removed. Example: two
                        // pairs on call 7; removing one leaves a count of 1 and the entry stays,
                        // removing the second leaves 0 and the entry goes.
                        if (myCalls.TryGetValue(connection.CallID, out var ct))
                        {
                            if (ct.Remove(di))
                            {
                                logger.LogInformation("Removed CallID mapping on terminated connection for SIP dialog {Id}", name);
                            }
                            if (ct.Count == 0)
                            {
                                logger.LogInformation("Call {CallID} has been removed", connection.CallID);
                                myCalls.TryRemove(connection.CallID, out _);
                            }
                            else
                            {
                                logger.LogInformation("Call {CallID} still used by {Count} connections", connection.CallID, ct.Count);
                            }
                        }
                    }
                }
                else
                {
                    if (myCalls.TryGetValue(connection.CallID, out var di))
                    {
                        logger.LogInformation("removeConnection on handled call ({Id} on {ConnectionID}(C:{ConnectionCallID}.{ConnectionCallConnectionID})", connection["sip_dialog_set_id"], connection.ID, connection.CallID, connection.CallConnectionID);

                        foreach (var x in di)
                        {
                            // A leg of the call went away, so each remaining pair re-checks its
                            // route before its caller data is re-captured.
                            x.VerifyRoute();
                            if (x.CaptureCallerData())
                            {
                                // singleCall update only if SIP heders has been updated. Otherwise even an empty one may provoke script to start processing
                                x.Start();
                            }
                        }
                    }
                }
            }
            finally
            {
                logger.LogInformation("CallStorageSize={PairsCount}({CallsCount})", myPairs.Count, myCalls.Count);
            }
        }

        internal bool HasCall(int callID) => myCalls.ContainsKey(callID);
        internal bool HasDN(int id) => MyDNs.ContainsKey(id);

        /// <summary>
        /// Records a failed compile on the DN clone. If the last cached code was valid and differs
        /// from the new code, that code is put back so calls keep using it; otherwise the failing
        /// code is cached and the DN is marked invalid. The caller's Save persists either outcome.
        /// </summary>
        private void reportError(RoutePoint dn, string first_line, string compilation_result)
        {
            logger.LogError("{FirstLine}", first_line);
            dn.SetProperty("COMPILATION_SUCCEEDED", "0");
            dn.SetProperty("COMPILATION_RESULT", compilation_result);
            dn.SetProperty("REJECTED_CODE", dn.ScriptCode);

            // To let caller know that there is something wrong with the copde
            if (MyDNs.TryGetValue(dn.ID, out var origcode) && origcode != dn.ScriptCode && dn.GetPropertyValue("INVALID_SCRIPT") == "0")
            {
                logger.LogError("Provious code has been restored. Failed code has been stored into REJECTED_CODE property");

                // CallFlow mech should remain operational
                dn.ScriptCode = origcode;
                // MyDNs is left holding the restored code, so a later event carrying that code
                // matches the cache and is not recompiled.
                return;
            }
            else
            {
                // origcode is null both when the DN had no entry and when its cached entry was
                // null.
                if (origcode == null)
                {
                    logger.LogTrace("New CallFlow '{Number}' is not provisioned with valid code", dn.Number);
                }
                else
                {
                    logger.LogTrace("CallFlow '{Number}' - new code is applied but still not compilable", dn.Number);
                }
            }

            // Caching the failing code means events with the same code are skipped later, unless
            // forced, instead of recompiling on each one.
            MyDNs[dn.ID] = dn.ScriptCode;
            dn.SetProperty("INVALID_SCRIPT", "1");
        }

        /// <summary>
        /// Brings one DN's script in line with its configuration: compiles user code for ordinary
        /// route points, registers or removes built-in flows for the other types, and keeps MyDNs
        /// in step. forceCompile bypasses the unchanged-code check.
        /// </summary>
        internal void VerifyScript(DN dnin, bool forceCompile = false)
        {
            if (dnin is RoutePoint)
            {
                // ROUTER and the excluded numbers get no user compilation. Their compilation
                // properties are forced to the succeeded state instead.
                if ((dnin.Number == "ROUTER") || ExcludeFromHandling(dnin))
                {
                    // The clone is made lazily, so it is created and saved only when some property
                    // actually differs.
                    var lz = new System.Lazy<DN>(delegate { return (DN)dnin.Clone(); });

                    if (dnin.Number == "ROUTER")
                    {
                        // Built-in flows are registered by the public static createNew method
                        // found on the flow class's base type; a missing base type passes null.
                        CallFlow.ScriptingHost.AddBuiltInScript(dnin.Number, typeof(BuiltIn.Router.Router).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                        MyDNs[dnin.ID] = null;
                    }
                    logger.LogInformation("{Number} updated", dnin.Number);

                    if (dnin.GetPropertyValue("COMPILATION_RESULT") != "")
                    {
                        lz.Value?.SetProperty("COMPILATION_RESULT", "");
                    }
                    if (dnin.GetPropertyValue("COMPILATION_SUCCEEDED") != "1")
                    {
                        lz.Value?.SetProperty("COMPILATION_SUCCEEDED", "1");
                    }
                    // COMPILATION_LAST_SUCCESS is written only when the stored value does not
                    // parse as a date, so an existing timestamp is kept.
                    if (!DateTime.TryParse(dnin.GetPropertyValue("COMPILATION_LAST_SUCCESS"), out var x))
                    {
                        lz.Value?.SetProperty("COMPILATION_LAST_SUCCESS", DateTimeOffset.Now.ToString("o"));
                    }
                    if (dnin.GetPropertyValue("REJECTED_CODE") != "")
                    {
                        lz.Value?.SetProperty("REJECTED_CODE", "");
                    }
                    if (dnin.GetPropertyValue("INVALID_SCRIPT") != "0")
                    {
                        lz.Value?.SetProperty("INVALID_SCRIPT", "0");
                    }

                    if (lz.IsValueCreated)
                    {
                        lz.Value?.Save();
                        lz.Value?.Dispose();
                    }
                }
                else
                {
                    // Works on a disposable clone; property changes and any restored code are
                    // written back by Save in the finally block.
                    using var dn = dnin.Clone() as RoutePoint;

                    if (dn != null)
                    {
                        // Unchanged code that matches the cache, without force, is not compiled
                        // again; only the current state is logged before returning.
                        if (MyDNs.TryGetValue(dn.ID, out var Script) && Script == dn.ScriptCode)
                        {
                            if (!forceCompile)
                            {
                                if (dn.GetPropertyValue("INVALID_SCRIPT") == "1")
                                {
                                    logger.LogTrace("CallFlow '{Number}' is not provisioned with valid code", dn.Number);
                                }
                                else if (dn.GetPropertyValue("COMPILATION_SUCCEEDED") != "1")
                                {
                                    // This is rare case when script ALSO has invalid configuration while who is online uses valid code
                                    logger.LogTrace("CallFlow '{Number}' uses previous version of script", dn.Number);
                                }
                                return;
                            }
                        }

                        logger.LogInformation("Script updated on {DN}", dn);

                        try
                        {
                            // On success the code becomes the cached working version, and the
                            // diagnostics are stored one per line in REFERENCES.
                            if (CallFlow.ScriptingHost.UpdateScript(dn.Number, dn.ScriptCode, out var resultng, out var result, out var diagnostics))
                            {
                                logger.LogInformation("----\n{Report}\n-------Succeeded-------", result);

                                MyDNs[dn.ID] = dn.ScriptCode;
                                dn.SetProperty("COMPILATION_RESULT", result);
                                dn.SetProperty("COMPILATION_SUCCEEDED", "1");
                                dn.SetProperty("COMPILATION_LAST_SUCCESS", DateTimeOffset.Now.ToString("o"));
                                dn.SetProperty("REJECTED_CODE", "");
                                dn.SetProperty("INVALID_SCRIPT", "0");
                                dn.SetProperty("REFERENCES", string.Join("\n", diagnostics));
                            }
                            else
                            {
                                reportError(dn, "----\n" + result + "\n-------FAILED to compile---------", result);
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception from the compiler is treated like a failed compile,
                            // with "Internal error" stored as the result.
                            logger.LogError(e, "UpdateScript");

                            reportError(dn, $"------- Internal Compilation Error when processing '{dn}' update---------", "Internal error");
                        }
                        finally
                        {
                            // Save runs on every outcome, so success, failure and restored code
                            // all reach the stored configuration.
                            dn.Save();
                            CallFlow.ScriptingHost.GetCompilationStatistics();
                            logger.LogInformation("{Stats}", CallFlow.ScriptingHost.GetCompilationStatistics());
                            GC.Collect(); // Let's collect.
                        }
                    }
                }
            }
            else if (dnin is ParkExtension excd)
            {
                // Only numbers beginning with "SP" get the shared parking flow; any other park
                // extension is taken out of MyDNs, so its connections are no longer handled.
                if (excd.Number.StartsWith("SP", StringComparison.Ordinal))
                {
                    CallFlow.ScriptingHost.AddBuiltInScript(excd.Number, typeof(BuiltIn.SharedParkingFlow.SharedParkingFlow).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                    MyDNs[excd.ID] = null;
                    logger.LogInformation("Shared parking script for {Number} updated. It is shared parking extension", excd.Number);
                    return;
                }
                else
                {
                    logger.LogInformation("Remove ParkExtension script for {Number}. It is not shared parking extension", excd.Number);
                    MyDNs.TryRemove(excd.ID, out string _);
                    return;
                }

            }
            else if (dnin is RingGroup rging)
            {
                // Every strategy except Paging gets the ring group flow; a paging group has its
                // built-in script unregistered and leaves MyDNs.
                if (rging.RingStrategy != StrategyType.Paging)
                {
                    CallFlow.ScriptingHost.AddBuiltInScript(rging.Number, typeof(BuiltIn.RingGroupFlow.RingGroupFlow).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                    MyDNs[rging.ID] = null;
                    logger.LogInformation("RingGroup Script for {Number} updated. {RingStrategy} ring group", rging.Number, rging.RingStrategy);
                    return;
                }
                else
                {
                    CallFlow.ScriptingHost.RemoveBuiltInScript(rging.Number);
                    logger.LogInformation("Remove RingGroup Script for {Number} has been removed. It is Paging group", rging.Number);
                    MyDNs.TryRemove(rging.ID, out string _);
                    return;
                }

            }
            else if (dnin is SOLLAVEX.Configuration.Group grp)
            {
                // A group gets its entrance flow only while AllowCallService is on; turning it off
                // unregisters the flow and removes the DN from MyDNs.
                if (grp.AllowCallService)
                {
                    CallFlow.ScriptingHost.AddBuiltInScript(grp.Number, typeof(BuiltIn.GroupEntrance.GroupEntrance).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                    MyDNs[grp.ID] = null;
                    logger.LogInformation("GroupScript for {Number} updated", grp.Number);
                    return;
                }
                else
                {
                    CallFlow.ScriptingHost.RemoveBuiltInScript(grp.Number);
                    logger.LogInformation("GroupScript for {Number} has been removed (CallService disabled)", grp.Number);
                    MyDNs.TryRemove(grp.ID, out string _);
                    return;
                }

            }
            else if (dnin is SOLLAVEX.Configuration.IVR ivr)
            {
                // Every IVR gets the built-in flow unconditionally, and every update re-registers
                // it.
                CallFlow.ScriptingHost.AddBuiltInScript(ivr.Number, typeof(BuiltIn.IVRFlow.IVRFlow).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                MyDNs[ivr.ID] = null;
                logger.LogInformation("IVR script for {Number} updated. It is IVR routepoint", ivr.Number);
                return;

            }
            else if (dnin is SpecialMenu menu)
            {
                // The voicemail menu runs the built-in menu flow.
                CallFlow.ScriptingHost.AddBuiltInScript(menu.Number, typeof(BuiltIn.SpecialMenuFlow.SpecialMenuFlow).BaseType?.GetMethod("createNew", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                MyDNs[menu.ID] = null;
                logger.LogInformation("Voicemail menu script for {Number} updated", menu.Number);
                return;
            }

        }

        /// <summary>
        /// y is the deleted DN's ID. Only DNs present in MyDNs are processed: their script is
        /// replaced by compiling empty code, and the result of that compile is ignored.
        /// </summary>
        internal void RemoveScript(DN x, int y)
        {
            if (MyDNs.TryRemove(y, out string _))
            {
                logger.LogWarning("DN.{Id} has been deleted. In-memory assembly will be removed after restart of scripting host.", y);
                CallFlow.ScriptingHost.UpdateScript(x.Number, "", out var loadResult, out var loadMessage, out var loadRefs);

                logger.LogInformation("{Stats}", CallFlow.ScriptingHost.GetCompilationStatistics());
            }
        }

        void ScriptInstanceCountChanged(int count)
        {
            logger.LogTrace("Active script instances: {Count}", count);
        }

        /// <summary>
        /// Listeners are disposed first so no further events change myPairs while the pairs are
        /// terminated. Each Terminate is isolated so one failure does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            ConnectionListener.Dispose();
            StatisticsListener.Dispose();
            DNListener.Dispose();

            foreach (var x in myPairs)
            {
                try { x.Value.Terminate(); } catch { }
            }

            CallFlow.ScriptingHost.OnScriptInstanceCount -= ScriptInstanceCountChanged;
        }
    }
}
