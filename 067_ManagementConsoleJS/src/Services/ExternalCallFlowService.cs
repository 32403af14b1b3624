/*
 * Keeps a live registry of external call-flow applications built from route-point settings. It
 * maps every monitored DN id to the set of application ids allowed to see it, pushes participant,
 * keypad-input and prompt-finished events to those applications, and carries out their control
 * requests. Three phone-system listeners drive the state: route-point changes create, update or
 * remove applications; connection changes seed per-connection state and send Upsert or Remove;
 * queue-dialog statistics changes are compared against the stored keypad and prompt values. Every
 * public request first resolves the DN through the access map and returns 403 when the application
 * is not mapped to it, then 404, 422 or 424 for missing objects, unsupported requests or
 * phone-system failures. Real-time audio uses one named pipe per connection, created lazily under
 * a per-connection lock and dropped when the connection disappears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using ManagementConsoleJS.Models.CallControl;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Interop;
using SOLLAVEX.PBXAPI;
using XAPI.Extensions;
using XAPI.Models;

namespace ManagementConsoleJS.Services
{
    public sealed partial class ExternalCallFlowService : IExternalCallFlowService, IDisposable
    {
        /// <summary>
        /// Calls DNupdate on route-point insert and update and DNdeleted on removal, as wired in
        /// the constructor.
        /// </summary>
        private readonly PsTypeEventListener<RoutePoint> myDNListener;
        private readonly PsTypeEventListener<ActiveConnection> myACListener;
        private readonly PsTypeEventListener<Statistics> myQDialogListener;
        /// <summary>
        /// Finds statistics rows by their name. ACupdated looks rows up with the connection's
        /// sip_dialog_set_id, so that value serves as the row name.
        /// </summary>
        private readonly IOMLookup<string, Statistics> QDlookup;
        /// <summary>
        /// Finds active connections by sip_dialog_set_id, so QDupdated can go from a statistics row
        /// name to every connection of that dialog.
        /// </summary>
        private readonly IOMLookup<string, ActiveConnection> AClookup;

        /// <summary>
        /// Maps app id to its delivery object. Only DNupdate adds entries and only RemoveDNApp
        /// removes them; TryAdd keeps each app id registered at most once.
        /// </summary>
        private readonly ConcurrentDictionary<string, IExternalCallFlowAppHookDelivery> externalApps = new();
        /// <summary>
        /// Maps DN id to the ids of every application allowed to see that DN. GetAccessibleDN
        /// checks this map, and events fan out through it; sets that become empty are dropped.
        /// </summary>
        private readonly ConcurrentDictionary<int, HashSet<string>> dnIdToAppId = new();     // wildcard possible
        /// <summary>
        /// Maps the id of the route point that defines an application to that application's id.
        /// Removing or redefining the owning route point removes the whole application.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> ownerdnIdToAppId = new();         // one on one (dn.id -> appid)

        /// <summary>
        /// Maps connection id to its pipe entry. An entry is added on the first ACupdated for a
        /// monitored DN, and it also marks that the connection's keypad and prompt state were
        /// seeded.
        /// </summary>
        private readonly ConcurrentDictionary<int, PipeStreamEntry> rtStreams = new();       // pipes for hook connections
        /// <summary>
        /// Maps connection id to the last keypad string seen in the statistics, so only newly typed
        /// digits are sent.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> dtmfinput = new();                   // dtmffake
        /// <summary>
        /// Maps connection id to the prompt id awaited as finished; QDupdated resets it to an empty
        /// string after reporting.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> current_prompt = new();           // lastprompt


        private readonly IPhoneSystem ps;
        private readonly Func<ExternalAppSettings, IExternalCallFlowAppHookDelivery> callFlowAppFactory;
        private readonly ILogger<ExternalCallFlowService> logger;

        public ExternalCallFlowService(IPhoneSystem phoneSystem, 
                                       Func<ExternalAppSettings, IExternalCallFlowAppHookDelivery> callFlowAppFactory, 
                                       ILogger<ExternalCallFlowService> logger)
        {


            // Initializes the S_QCALLDIALOG statistics set before any listener or lookup for it is
            // created; the lookup loader below calls the same initialization to fetch its rows.
            phoneSystem.InitializeStatistics("S_QCALLDIALOG");             // important! 

            this.ps = phoneSystem;
            this.callFlowAppFactory = callFlowAppFactory;
            this.logger = logger;
            myDNListener = new("DN");
            // Insert and update share DNupdate, which leaves an application untouched when its id,
            // secret and monitored numbers are unchanged.
            myDNListener.SetTypeHandler(DNupdate, DNupdate, DNdeleted);

            // Replays every existing route point through DNupdate so applications defined before
            // startup are registered; the using disposes the fetched set when the constructor
            // ends.
            using var dns = ps.GetAll<RoutePoint>().GetDisposer();
            foreach (var dn in dns)
                DNupdate(dn);

            // Connection events are filtered through dnIdToAppId, which the loop above has already
            // filled.
            myACListener = new("CONNECTION");
            myACListener.SetTypeHandler(ACupdated, ACupdated, ACdeleted);


            myQDialogListener = new("S_QCALLDIALOG");
            myQDialogListener.SetTypeHandler(QDupdated, QDupdated, QDdeleted);


            // The loader reinitializes the statistics set and keys each row by its name.
            QDlookup = ps.CreateLookup(() => {
                return ps.InitializeStatistics("S_QCALLDIALOG");
            }, x => x.GetName(), statsname: "S_QCALLDIALOG");

            AClookup = ps.CreateLookup(ps.GetActiveConnections, x => x["sip_dialog_set_id"]);
        }


        /// <summary>
        /// Nothing to do on row removal; per-connection keypad and prompt state is cleared by
        /// ACdeleted.
        /// </summary>
        private void QDdeleted(Statistics statistics, int id) { }

        /// <summary>
        /// QDIAL (QUEUE DIAL)
        /// </summary>
        private void QDupdated(Statistics statistics)
        {
            // Keypad string currently reported by the row; it is compared against the stored
            // string for each connection.
            var new_dtmf = statistics["dtmf"];

            // One dialog can have several connections, and each is handled separately; connections
            // without a DN use id 0 and are skipped unless 0 is mapped.
            foreach (var ac in AClookup.Lookup(statistics.GetName()))
            {
                if (dnIdToAppId.TryGetValue(ac.DN?.ID ?? 0, out var tags))
                {
                    // Only connections seeded by ACupdated have a stored keypad string; others get
                    // no keypad events.
                    if (dtmfinput.TryGetValue(ac.ID, out var current_dtmf))
                    {
                        if (!new_dtmf.Equals(current_dtmf))
                        {
                            // TryUpdate succeeds only while the stored value is still
                            // current_dtmf, so when two updates race, only one of them reports the
                            // digits.
                            if (dtmfinput.TryUpdate(ac.ID, new_dtmf, current_dtmf))
                            {

                                // Sends only the appended part when the new string extends the old
                                // one: stored "12" and new "123" give "3". If the string was
                                // replaced, for example stored "12" and new "9", the whole "9" is
                                // sent.
                                var add_dtmf = new_dtmf.StartsWith(current_dtmf, StringComparison.Ordinal) ? new_dtmf.Substring(current_dtmf.Length) : new_dtmf;

                                // The entity path names the participant under its DN number, in
                                // the same form that ACupdated and ACdeleted use.
                                var ev = new ExternalCallFlowAppHookEvent()
                                {
                                    EventType = ExtenalCallFlowEventTypes.DTMFstring,
                                    Entity = $"/callcontrol/{ac.DN.Number}/participants/{ac.ID}",
                                    AttachedData = new
                                    {
                                        dtmf_input = add_dtmf
                                    }
                                };

                                // Resolves each allowed app id; ids whose application is gone
                                // yield null, and OfType filters those out.
                                foreach (var app in tags.Select((x) => {
                                    externalApps.TryGetValue(x, out var y);
                                    return y;
                                }).OfType<IExternalCallFlowAppHookDelivery>())
                                    app.DeliverNextUpdate(ev);
                            }
                        }
                    }

                    // A prompt counts as finished when the awaited prompt id equals the one the
                    // statistics row now reports.
                    if (current_prompt.TryGetValue(ac.ID, out var prompt))
                    {
                        if (prompt == statistics["prompt"])
                        {
                            // do push
                            var ev = new ExternalCallFlowAppHookEvent()
                            {
                                EventType = ExtenalCallFlowEventTypes.PromptPlaybackFinished,
                                Entity = $"/callcontrol/{ac.DN.Number}/participants/{ac.ID}",
                                AttachedData = new
                                {
                                    prompt_id = statistics["prompt"]
                                }
                            };

                            foreach (var app in tags.Select((x) => {
                                externalApps.TryGetValue(x, out var y);
                                return y;
                            }).OfType<IExternalCallFlowAppHookDelivery>())
                                app.DeliverNextUpdate(ev);


                            // Clears the awaited prompt only if it still holds the same value, so
                            // a prompt set in the meantime is kept and later updates of the same
                            // row do not repeat the event.
                            current_prompt.TryUpdate(ac.ID, "", prompt);
                        }
                    }
                }
            }
        }

        private void ACdeleted(ActiveConnection connection, int id)
        {
            // Keypad and prompt state is removed for every deleted connection, whether or not its
            // DN is monitored.
            dtmfinput.TryRemove(id, out _);
            current_prompt.TryRemove(id, out _);


            if (dnIdToAppId.TryGetValue(connection.DN?.ID ?? 0, out var tags))
            {
                // After the entry is removed, a later GetRTStreamAsync for this id finds nothing
                // and returns null.
                if (rtStreams.TryRemove(id, out var ps_ack))
                    ps_ack.Dispose();

                // Remove uses the same participant path as Upsert, so applications can match the
                // two events.
                var ev = new ExternalCallFlowAppHookEvent() { EventType = ExtenalCallFlowEventTypes.Remove, Entity = $"/callcontrol/{connection.DN.Number}/participants/{connection.ID}" };
                foreach (var x in tags.Select(x =>
                {
                    externalApps.TryGetValue(x, out var y);
                    return y;
                }).OfType<IExternalCallFlowAppHookDelivery>())
                    x.DeliverNextUpdate(ev);
            }
        }

        private void ACupdated(ActiveConnection connection)
        {
            if (dnIdToAppId.TryGetValue(connection.DN?.ID ?? 0, out var tags))
            {
                // TryAdd succeeds only on the first update for the connection, so keypad and
                // prompt state are seeded once; later updates only resend Upsert.
                if (rtStreams.TryAdd(connection.ID, new()))
                {
                    // Seeds the stored keypad string from the current statistics row, or an empty
                    // string when no row exists, so digits typed before the connection was seen
                    // are not reported as new.
                    dtmfinput.TryAdd(connection.ID, QDlookup.Lookup(connection["sip_dialog_set_id"]).FirstOrDefault()?["dtmf"] ?? "");
                    current_prompt.TryAdd(connection.ID, "");
                }

                // Every insert or change of a monitored connection sends Upsert to all allowed
                // applications, not only the first one.
                var ev = new ExternalCallFlowAppHookEvent() { EventType = ExtenalCallFlowEventTypes.Upsert, Entity = $"/callcontrol/{connection.DN.Number}/participants/{connection.ID}" };
                foreach (var x in tags.Select(x =>
                {
                    externalApps.TryGetValue(x, out var y);
                    return y;
                }).OfType<IExternalCallFlowAppHookDelivery>())
                    x.DeliverNextUpdate(ev);

            }
        }

        private void DNdeleted(DN dn, int id)
        {
            // If the deleted DN owned an application, that whole application goes first; the DN's
            // monitoring entry is then dropped for the remaining applications.
            RemoveDNApp(id);
            if (dnIdToAppId.TryRemove(id, out var tags))
            {
                foreach (var appid in tags)
                    if (externalApps.TryGetValue(appid, out var app))
                    {
                        // Only applications still listing the DN get a Remove. The number comes
                        // from the application's own map, because the DN object is being deleted.
                        if (app.DNs.TryRemove(id, out var number))
                        {
                            logger.LogDebug("Removed mapping DN.ID({Id}) from application {App}", id, app);
                            app.DeliverNextUpdate(new ExternalCallFlowAppHookEvent() { Entity = "/callcontrol/" + number, EventType = ExtenalCallFlowEventTypes.Remove });
                        }
                    }
            }
        }


        private void UpdateAppDNs(ExternalAppSettings appSettings, IExternalCallFlowAppHookDelivery app)
        {
            // Except compares id–number pairs, so a DN whose number changed counts as removed
            // under the old number and added under the new one.
            foreach (var dnToRemove in app.DNs.Except(appSettings.DNs))
            {
                // Remove is sent only when this call actually took the app id out of the DN's set.
                // The set is replaced by a copy without the app id, not changed in place.
                if (dnIdToAppId.TryGetValue(dnToRemove.Key, out var appids) && appids.Contains(app.AppID))
                {
                    var remaining = appids.Where(x => x != app.AppID).ToHashSet();
                    if (!dnIdToAppId.TryUpdate(dnToRemove.Key, remaining, appids))
                        continue;
                    if (remaining.Count == 0)
                    {
                        logger.LogDebug("removed '{Dnid}' from application {AppID}", dnToRemove.Value, app.AppID);
                        dnIdToAppId.TryRemove(dnToRemove.Key, out _);
                    }
                    app.DeliverNextUpdate(new ExternalCallFlowAppHookEvent() { Entity = "/callcontrol/" + dnToRemove.Value, EventType = ExtenalCallFlowEventTypes.Remove });
                }
            }
            foreach (var dnToAdd in appSettings.DNs.Except(app.DNs))
            {
                // The update builds a new set that includes the app id instead of changing the
                // existing set in place.
                dnIdToAppId.AddOrUpdate(dnToAdd.Key, new HashSet<string> { appSettings.AppID }, (x, y) => y.Union(new[] { appSettings.AppID }).ToHashSet());
                logger.LogDebug("Added '{Value}' to application {AppID}", dnToAdd.Value, app.AppID);
                app.DeliverNextUpdate(new ExternalCallFlowAppHookEvent() { Entity = "/callcontrol/" + dnToAdd.Value, EventType = ExtenalCallFlowEventTypes.Upsert });
            }
            // Replaces the application's DN map after the diff, so the next comparison starts from
            // these settings.
            app.DNs = appSettings.DNs;
        }

        /// <summary>
        /// The settings of the call-flow app a route point defines: a service principal with call control
        /// enabled; the app id is its number, the secret its stored secret, and it may control the route
        /// point itself and its peers (DNLIST).
        /// </summary>
        private bool TryCreateApplicationSettings(RoutePoint dn, out ExternalAppSettings appSettings)
        {
            appSettings = null;
            if (dn.GetProperty<XRoutePointType>(RoutePointProperties.CF_APP_TYPE) != XRoutePointType.ServicePrincipal
                || !dn.GetProperty(RoutePointProperties.CALL_CONTROL_ENABLED))
                return false;
            var dns = new ConcurrentDictionary<int, string>();
            dns[dn.ID] = dn.Number;
            foreach (var number in (dn.GetProperty(RoutePointProperties.PEERS) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                using var peer = ps.GetDNByNumber(number);
                if (peer != null)
                    dns[peer.ID] = peer.Number;
            }
            appSettings = new ExternalAppSettings(dn.Number, dn.GetPropertyValue("APPSECRET") ?? "", dns);
            return true;
        }

        private void DNupdate(RoutePoint dn)
        {

            // A route point that no longer yields valid settings loses any application it owned.
            if (!TryCreateApplicationSettings(dn, out var appSettings))
            {
                RemoveDNApp(dn.ID);
                return;
            }

            // When this route point already owns an application, that application is kept only if
            // the app id and secret both match; otherwise it is removed and rebuilt below.
            if (ownerdnIdToAppId.TryGetValue(dn.ID, out var reg_appid))
            {
                if (externalApps.TryGetValue(reg_appid, out var application) && appSettings.AppID.Equals(application.AppID) && appSettings.Secret.Equals(application.Secret))
                {
                    // Compares the monitored numbers as sets, so order does not matter; equal sets
                    // leave the application and its mappings untouched.
                    if (!new HashSet<string>(appSettings.DNs.Values).SetEquals(application.DNs.Values))
                    {
                        // The guard avoids building the joined number lists when trace logging is
                        // off.
                        if (logger.IsEnabled(LogLevel.Trace))
                            logger.LogTrace("'{AppID}' owned by {Dn}. DN monitoring changed:\nFROM\n{AppDNs}\nTO\n{ADNs}", appSettings.AppID, dn, string.Join("\n", application.DNs.Values), string.Join("\n", appSettings.DNs.Values));
                        UpdateAppDNs(appSettings, application);
                        return;
                    }
                    else
                        return;
                }
                else
                    RemoveDNApp(dn.ID);
            }

            // Reached for a new owner, or after a mismatched id or secret removed the old
            // application; the factory builds the delivery object from the settings.
            var app = callFlowAppFactory.Invoke(appSettings);
            // TryAdd fails when another route point already registered this app id; the first
            // definition wins, and this one is only logged.
            if (externalApps.TryAdd(appSettings.AppID, app))
            {
                ownerdnIdToAppId.TryAdd(dn.ID, appSettings.AppID);

                foreach (var appDn in appSettings.DNs)
                    dnIdToAppId.AddOrUpdate(appDn.Key, new HashSet<string> { appSettings.AppID }, (x, y) => y.Union(new[] { appSettings.AppID }).ToHashSet());


                logger.LogTrace("Added external callflow app {AppID} for DN={Dn}", appSettings.AppID, dn);
                // The root Upsert tells the application that its registration exists; the per-DN
                // mappings added above send no events of their own.
                app.DeliverNextUpdate(new ExternalCallFlowAppHookEvent() { Entity = "/callcontrol", EventType = ExtenalCallFlowEventTypes.Upsert });
            }
            else
                logger.LogWarning("Ignored duplicated definition of '{AppID}' on {Dn}", appSettings.AppID, dn);
        }

        private DN GetAccessibleDN(string appID, string dnNumber)
        {
            var dn = ps.GetDNByNumber(dnNumber);
            // A DN that exists but is not mapped to this app is disposed and reported as null, so
            // callers answer unknown and forbidden numbers alike with 403.
            if (dn is not null && (!dnIdToAppId.TryGetValue(dn.ID, out var appids) || !appids.Contains(appID)))
            {
                dn.Dispose();
                dn = null;
            }
            return dn;
        }

        private DN[] GetAllAccessibleDNs(string appID)
        {
            // Uses the application's own DN map rather than dnIdToAppId; unknown apps get an empty
            // array.
            if (externalApps.TryGetValue(appID, out var app))
                return ps.GetOnly<DN>(app.DNs.Keys.ToArray());

            return Array.Empty<DN>();
        }

        private void RemoveDNApp(int dnid_toremove)
        {
            // remove the whole external callflow app which has been defined earlier on this DN
            if (ownerdnIdToAppId.TryRemove(dnid_toremove, out var appid_toremove))
            {
                logger.LogDebug("Removed app for DN.ID={Dnid_toremove}", dnid_toremove);
                // The owner mapping is removed first, so a repeated call for the same DN does
                // nothing.
                if (externalApps.TryRemove(appid_toremove, out var application))
                {
                    logger.LogDebug("Removed application {ExternalCallFlowApplication}", application);
                    // The application is told it was removed before its DN mappings are detached.
                    application.DeliverNextUpdate(new ExternalCallFlowAppHookEvent() { Entity = "/callcontrol", EventType = ExtenalCallFlowEventTypes.Remove });
                    foreach (var dnid_todetach in application.DNs)
                        if (dnIdToAppId.TryGetValue(dnid_todetach.Key, out var appids))
                        {
                            // Sets left empty are dropped so the access map never keeps DN ids
                            // that no application may see.
                            var remaining = appids.Where(x => x != application.AppID).ToHashSet();
                            if (remaining.Count != appids.Count && dnIdToAppId.TryUpdate(dnid_todetach.Key, remaining, appids))
                                if (remaining.Count == 0)
                                {
                                    logger.LogDebug("Removed mapping DN.ID({Dnid}) from application {AppID}", dnid_todetach, application.AppID);
                                    dnIdToAppId.TryRemove(dnid_todetach.Key, out _);
                                }
                        }
                }
            }
        }


        public void Dispose()
        {
            // Listeners are stopped before the lookups are disposed, which keeps handlers that use
            // the lookups from running against disposed ones.
            myDNListener.Dispose();
            myACListener.Dispose();
            myQDialogListener.Dispose();

            QDlookup.Dispose();
            AClookup.Dispose();
        }

        private async Task<Stream> GetRTStreamAsync(DN dn, ActiveConnection connection)
        {
            // Only route-point DNs get audio pipes, and only for connections already seeded by
            // ACupdated; in every other case the method returns null.
            if (dn is RoutePoint && rtStreams.TryGetValue(connection.ID, out var PipeStreamDescription))
            {
                // Fast path without the lock once the pipe exists.
                if (PipeStreamDescription.PipeStream != null) // already
                {
                    logger.LogDebug("Stream already created for participant.{Id}.({Number})", connection.ID, dn.Number);
                    return PipeStreamDescription.PipeStream;
                }
                else
                {
                    await PipeStreamDescription.InitLock.WaitAsync();
                    try
                    {
                        // Checked again under the lock, because another request may have finished
                        // creating the pipe while this one waited.
                        if (PipeStreamDescription.PipeStream != null)
                        {
                            logger.LogDebug("Stream was initialized by sibling request for participant.{Id}.{Number}", connection.ID, dn.Number);
                            return PipeStreamDescription.PipeStream;
                        }

                        // The pipe name is the connection id; for example, connection 1234 uses
                        // \\.\pipe\1234. A single server instance is allowed per name, with
                        // 16000-byte buffers in each direction.
                        var pipenname = $"{connection.ID}";
                        var NewPipe = new NamedPipeServerStream(pipenname, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16000, 16000);
                        try
                        {
                            using var rpc = new RPCParameters()
                            {
                                { "sip_dialog_id", connection["sip_dialog_set_id"] },
                                { "method", "direct_audio" },
                                { "direct_pipe", @"\\.\pipe\" + pipenname}
                            };

                            // Asks the phone system to attach the participant's audio to the pipe
                            // path. The server end must already exist at this point so there is
                            // something to connect to.
                            await CallControlAPI.ServiceCallAsync(dn, rpc);
                            // Waits at most 10 seconds for the phone system to connect; a timeout
                            // throws and ends in the catch below.
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10 /*seconds*/));
                            await NewPipe.WaitForConnectionAsync(cts.Token);
                            // The pipe is stored only after a client has connected, so other
                            // callers never receive an unconnected pipe.
                            PipeStreamDescription.PipeStream = NewPipe;
                            logger.LogDebug("RT stream is created for participant.{Id}.{Number}", connection.ID, dn.Number);
                            return NewPipe;
                        }
                        catch (Exception ex)
                        {
                            // On any failure the pipe is disposed and execution falls through to
                            // return null, which the public overloads turn into 424.
                            await NewPipe.DisposeAsync();
                            logger.LogDebug("Cannot initialize RT stream for for participant.{Id}.{Number}/n{Message}", connection.ID, dn.Number, ex.Message);
                        }
                    }
                    finally
                    {
                        // Released in finally so a failed attempt does not block later ones.
                        PipeStreamDescription.InitLock.Release();
                    }
                }
            }
            return null;
        }

        private static async Task<object> InternalPostStreamAsync(Stream fromWeb, Stream toPBX)
        {
            try
            {
                // Copies until the web body ends. Any exception ends the copy without being
                // reported, and the result is always null.
                await fromWeb.CopyToAsync(toPBX);
            }
            catch { }

            return null;
        }



        public async Task RunWebSocketAsync(string appID, System.Net.WebSockets.WebSocket ws, CancellationToken ct)
        {
            try
            {
                logger.LogTrace("Run websocket {AppID}.{Ws}", appID, ws);
                // A known application takes over the socket until its own session ends; an unknown
                // app id gets a PolicyViolation close.
                if (externalApps.TryGetValue(appID, out var app))
                {
                    await app.RunWebSocketAsync(this, ws, ct);
                    return;
                }
                // CancellationToken.None lets the close be sent even if ct is already cancelled.
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Access Denied", CancellationToken.None);
            }
            finally
            {
                logger.LogTrace("Websocket {AppID}.{Ws} complete", appID, ws);
            }
        }

        public (int, DNInfo[]) GetFullInfo(string appID)
        {
            // An unknown app gives 403; otherwise the result holds one DNInfo per DN in the
            // application's map, and the fetched DNs are disposed after conversion.
            if (!externalApps.TryGetValue(appID, out var externalApp))
                return (StatusCodes.Status403Forbidden, null);

            using var accdns = GetAllAccessibleDNs(appID).GetDisposer();

            return (StatusCodes.Status200OK, accdns.Select(x => new DNInfo(x)).ToArray());
        }
        public (int, DNInfo) GetDNInfo(string appID, string dnnumber)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            if (dn is null)
                return (StatusCodes.Status403Forbidden, null);
            return (StatusCodes.Status200OK, new DNInfo(dn));
        }
        public (int, DNDevice[]) GetDNDevices(string appID, string dnnumber)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            if (dn is null)
                return (StatusCodes.Status403Forbidden, null);
            return (StatusCodes.Status200OK, DNDevice.GetDNDevices(dn));
        }

        public (int, DNDevice) GetDNDevice(string appID, string dnnumber, string deviceid)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            // Picks the registrar contact whose Contact equals deviceid; a null dn skips the
            // lookup entirely.
            using var device = dn?.GetRegistrarContactsEx().Extract(x => x.Contact == deviceid).FirstOrDefault();
            // 403 is checked before 404, so a forbidden number never reveals whether a device
            // exists.
            if (dn is null)
                return (StatusCodes.Status403Forbidden, null);
            if (device is null)
                return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status200OK, new DNDevice(dn, device));
        }

        public (int, DNCallParticipant[]) GetDNParticipants(string appID, string dnnumber)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            if (dn is null)
                return (StatusCodes.Status403Forbidden, null);

            return (StatusCodes.Status200OK, DNCallParticipant.GetDNParticipants(dn));

        }
        public (int, DNCallParticipant) GetDNParticipant(string appID, string dnnumber, int participant_id)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            using var participant = ps.GetByID<ActiveConnection>(participant_id);

            // The DN must be accessible and equal to the participant's DN; otherwise the request
            // ends in 403.
            if (dn is not null && dn.Equals(participant?.DN))
                if (participant is not null)
                    return (StatusCodes.Status200OK, DNCallParticipant.ToCallParticipant(participant));
                else
                    return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status403Forbidden, null);
        }
        public async Task<(int, DNCallControlResultResponse)> ControlParticipantAsync(string appID, string dnnumber, int participant_id, string method, CallControlRequest request)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            using var participant = ps.GetByID<ActiveConnection>(participant_id);
            if (dn is not null && dn.Equals(participant?.DN))
                if (participant is not null)
                    try
                    {
                        CallControlResult result;
                        DestinationStruct destination = default;
                        // Matches on the DN type, the method name and the request together. The
                        // first matching case runs, so case order decides where guards overlap.
                        switch ((dn, method, request))
                        {
                            // Drop works for any DN type and ignores the request body.
                            case (_, "drop", _):
                                result = await CallControlAPI.DropAsync(participant);
                                break;
                            // Route points answer through a service call that carries the dialog
                            // id; extensions can answer only when the connection has
                            // directcallctrl set to 1.
                            case (RoutePoint _, "answer", _):
                                result = await CallControlAPI.ServiceCallAsync(dn,
                                    new RPCParameters() { { "method", "answer" }, { "sip_dialog_id", participant["sip_dialog_set_id"] } });
                                break;
                            case (Extension, "answer", _):
                                if (participant["directcallctrl"] == "1")
                                    result = await CallControlAPI.AnswerAsync(participant);
                                else
                                    throw new NotSupportedException("The connection does not support such request");
                                break;
                            // Divert is allowed only while the participant is still Dialing. A
                            // destination that parses goes as an internal destination, and any
                            // other value goes as a plain number; a missing or unknown reason
                            // becomes ExplicitUserAction.
                            case (_, "divert", { }) when participant.Status == ConnectionStatus.Dialing && DestinationStruct.TryParse(request.Destination, out destination):      // internal destination
                                result = await CallControlAPI.DivertAsync(participant, destination, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason, out var reason) ? reason : CallControlAPI.DivertReason.ExplicitUserAction);
                                break;
                            case (_, "divert", { }) when participant.Status == ConnectionStatus.Dialing && !DestinationStruct.TryParse(request.Destination, out destination):      // external number
                                result = await CallControlAPI.DivertAsync(participant, request.Destination, false, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason?.ToString(), out var diverreason) ? diverreason : CallControlAPI.DivertReason.ExplicitUserAction);
                                break;
                            // Passes request.Timeout, or 180 when it is absent, and defaults the
                            // reason to NotApplicable. A destination that parses to eNotValid
                            // matches neither routeto case and ends in 422.
                            case (_, "routeto", { } rr) when DestinationStruct.TryParse(rr.Destination, out destination) && destination.To != DestinationType.None:     // internal destination type
                                result = await CallControlAPI.RouteToAsync(participant, destination, request.Timeout ?? 180, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason, out var tm) ? tm : CallControlAPI.DivertReason.NotApplicable);
                                break;
                            // An unparsable destination is passed as a raw string; a null
                            // destination falls to the default case and gives 422.
                            case (_, "routeto", { } rt) when !DestinationStruct.TryParse(rt.Destination, out destination) && rt.Destination is not null:       // internal destination number or external number
                                result = await CallControlAPI.RouteToAsync(participant, rt.Destination, request.Timeout ?? 180, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason, out var rtm) ? rtm : CallControlAPI.DivertReason.NotApplicable);
                                break;
                            // Replaces the participant with the destination; unlike routeto, no
                            // timeout is passed.
                            case (_, "transferto", { } rt) when DestinationStruct.TryParse(rt.Destination, out destination) && destination.To != DestinationType.None:     // internal destination type
                                result = await CallControlAPI.ReplaceWithAsync(participant, destination, null, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason, out var ttm) ? ttm : CallControlAPI.DivertReason.NotApplicable);
                                break;
                            case (_, "transferto", { } rt) when !DestinationStruct.TryParse(rt.Destination, out destination):       // internal destination number or external number
                                result = await CallControlAPI.ReplaceWithAsync(participant, rt.Destination, null, Enum.TryParse<CallControlAPI.DivertReason>(request.Reason, out var trtm) ? trtm : CallControlAPI.DivertReason.NotApplicable);
                                break;
                            // Attached data is accepted only when it has keys and every key starts
                            // with public_, compared ordinally and case-sensitively; other data
                            // falls to the default case and gives 422.
                            case (_, "attach_participant_data", { } arg_pd) when arg_pd.AttachedData?.Count > 0 && arg_pd.AttachedData.All(x => x.Key.StartsWith("public_", StringComparison.Ordinal)):      // caller data public
                                result = await CallControlAPI.AttachConnectionDataAsync(participant, arg_pd.AttachedData);
                                break;
                            case (_, "attach_party_data", { } arg_pt) when arg_pt.AttachedData?.Count > 0 && arg_pt.AttachedData.All(x => x.Key.StartsWith("public_", StringComparison.Ordinal)):          // party data public
                                // Party data is written to the connection on the other side of the
                                // call; if there is no party connection, the request gives 422.
                                if (participant.GetPartyConnection() is ActiveConnection pt)
                                    result = await CallControlAPI.AttachConnectionDataAsync(pt, arg_pt.AttachedData);
                                else
                                    throw new NotSupportedException("The connection does not support such request");
                                break;

                            default:
                                throw new NotSupportedException("The connection does not support such request");
                        }
                        return (StatusCodes.Status200OK, new DNCallControlResultResponse(result));
                    }
                    catch (OperationFailed s)       // s.TheResult
                    {
                        // A phone-system refusal gives 424 and carries the failing result back to
                        // the caller.
                        return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse(s.TheResult));
                    }
                    catch (NotSupportedException)
                    {
                        // Every unsupported method, DN type or request shape ends here as 422.
                        return (StatusCodes.Status422UnprocessableEntity, null);
                    }
                    catch
                    {
                        // Any other exception gives 424 with an empty result.
                        return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse());
                    }
                else
                    return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status403Forbidden, null);

        }

        public async Task<(int, DNCallControlResultResponse)> MakeCallFromDNAsync(string appID, string dnnumber, CallControlRequest request)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);

            if (dn is not null)
                try
                {
                    using var devices = dn.GetRegistrarContactsEx().GetDisposer();
                    // The number of registered devices picks the call path: none gives 422,
                    // exactly one places the call from that device with 200, and several place it
                    // from the DN itself with 202.
                    switch (devices.Length)
                    {
                        case 0:
                            return (StatusCodes.Status422UnprocessableEntity, null);
                        case 1:
                            var result = await CallControlAPI.MakeCallAsync(devices[0], request.Destination);
                            return (StatusCodes.Status200OK, new DNCallControlResultResponse(result));
                        default:
                            var dnResult = await CallControlAPI.MakeCallAsync(dn, request.Destination);
                            return (StatusCodes.Status202Accepted, new DNCallControlResultResponse(dnResult));
                    }


                }
                catch (OperationFailed r)
                {
                    return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse(r.TheResult));
                }
                catch
                {
                    return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse());
                }
            return (StatusCodes.Status403Forbidden, null);
        }

        public async Task<(int, DNCallControlResultResponse)> MakeCallFromDNDeviceAsync(string appID, string dnnumber, string deviceid, CallControlRequest request)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            // The device is searched only when the DN is accessible, and the using disposes the
            // contact that is found.
            using var device = dn?.GetRegistrarContactsEx().ExtractFirstOrDefault(x => x.Contact == deviceid);
            if (dn is not null)
                if (device is not null)
                    try
                    {
                        DestinationStruct target = default;
                        // A destination that parses is called as an internal destination; any
                        // other value is dialed as a raw string.
                        if (DestinationStruct.TryParse(request.Destination, out target))
                        {
                            var result = await CallControlAPI.MakeCallAsync(device, target);
                            return (StatusCodes.Status200OK, new DNCallControlResultResponse(result));

                        }
                        else
                        {
                            var result = await CallControlAPI.MakeCallAsync(device, request.Destination);
                            return (StatusCodes.Status200OK, new DNCallControlResultResponse(result));
                        }

                    }
                    catch (OperationFailed r)
                    {
                        return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse(r.TheResult));
                    }
                    catch
                    {
                        return (StatusCodes.Status424FailedDependency, new DNCallControlResultResponse());
                    }
                else
                    return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status403Forbidden, null);
        }

        public async Task<(int, Stream)> GetRTStreamAsync(string appID, string dnnumber, int participant_id)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            using var participant = ps.GetByID<ActiveConnection>(participant_id);
            if (dn is not null && dn.Equals(participant?.DN))
                if (participant is not null)
                {
                    // Null means no pipe could be made: the DN is not a route point, the
                    // connection is unseeded, the service call failed or the wait timed out. The
                    // result maps to 424.
                    var result = await GetRTStreamAsync(dn, participant);
                    return result is not null ? (StatusCodes.Status200OK, result) : (StatusCodes.Status424FailedDependency, null);
                }
                else
                    return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status403Forbidden, null);
        }


        public async Task<(int, object)> PostRTStreamAsync(string appID, string dnnumber, int participant_id, Stream fromWeb)
        {
            using var dn = GetAccessibleDN(appID, dnnumber);
            using var participant = ps.GetByID<ActiveConnection>(participant_id);
            if (dn is not null && dn.Equals(participant?.DN))
                if (participant is not null)
                {
                    // Uses the same per-connection pipe as the GET overload, so reading and
                    // writing audio share one duplex pipe for the participant.
                    var ack = await GetRTStreamAsync(dn, participant);
                    if (ack is not null)
                    {
                        // Returns once the web body is fully copied or the copy fails; the pipe is
                        // not disposed here and stays available for the participant.
                        var result = await InternalPostStreamAsync(fromWeb, ack);
                        return (StatusCodes.Status200OK, result);
                    }
                    else
                        return (StatusCodes.Status424FailedDependency, null);
                }
                else
                    return (StatusCodes.Status404NotFound, null);
            return (StatusCodes.Status403Forbidden, null);
        }




    }
}
