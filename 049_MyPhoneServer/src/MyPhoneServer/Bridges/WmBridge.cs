/*
 * Keeps one registry entry per web meeting gateway line, each holding at most one connected
 * client, and keeps a set of phone-system parameters and per-line properties in step with those
 * clients in both directions. System parameters and license values are gathered once in Initialize
 * into a shared list; later changes reach ParamUpdated or License_Changed, which edit that list in
 * place and push only the changed entry to every client. Per-line properties are read when a
 * bridge is created and are compared again in Update, and changes sent by a client are written
 * back through ProcessRequestFromClient. Voicemails and recordings are queued under one lock, a
 * background loop sends them to the first registered bridge's client, and
 * ProcessResponseAudioTranscode stores the results and frees the ids. Initialize must run before
 * any parameter or license notification, because DoParamUpdated expects the shared list to be
 * filled.
 */
using ExtensionUtils;
using LoggerNet;
using MyPhone.Notifications;
using MyPhoneServer.Common;
using Npgsql;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace MyPhoneServer.Bridges
{
    /// <summary>
    /// One instance per gateway line, keyed by the line's ID in the static registry; the static
    /// members hold the shared parameter list, the transcription queues and the sending loop.
    /// </summary>
    internal class WmBridge
    {
        /// <summary>
        /// The client currently bound to this bridge, or null when none is connected; sends through
        /// it are skipped while it is null.
        /// </summary>
        private IClient _client;
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.WmBridge");
        /// <summary>
        /// System parameters mirrored to every gateway. The flag marks whether a gateway may also
        /// write the value back: ProcessRequestFromClient applies only entries flagged true, so for
        /// example WEBMEETING_MCU_LIST is accepted from a client but VERSION is not.
        /// </summary>
        private static readonly Dictionary<string, bool> _globalParameters = new()
        {
            { "WEBMEETING_STATUS", false },
            { "WEBMEETING_RESYNC_ENABLED", false },
            { "WEBMEETING_RESYNC_BTN_CLICK", false },
            { "VERSION", false },
            { "PBXERRORMAIL", false },
            { "WEB_ROOT_EXT_SEC", false },
            { "WEBMEETING_INDEX", true },
            { "WEBMEETING_VERSION", false },
            { "SYSTEMLOGGINGLEVEL", false },
            { "WEBMEETING_ROUTER", false },
            { "COMPANY_LOGO", false },
            { "WEBMEETING_ZONE", false },
            { "WEBMEETING_MCU_LIST", true },
            { "WEBMEETING_DEBUG", false },
            { "WEBMEETING_ERROR", true },
            { "CONFERENCEMAINNUMBER", false },
            { "DIALCODECONFGATEWAY", false },
            { "WEBMEETING_APIKEY", false },
            { "WEBMEETING_ONBOARD", true },
            { "WEBMEETING_MCU_PSK", true },
            { "WEBMEETING_INDEX_ONBOARD", true },
            { "WEBMEETING_INDEX_DEBUG", true },
            { "MAXCALLDURATION", false },
            { "MAXTRANSCRIPTLENGTH", false },
            { "MINCALLDURATION", true },

        };
        /// <summary>
        /// Property names read from each gateway line; a gateway may change any of them, and the
        /// change is saved on that line.
        /// </summary>
        private static readonly string[] _localParameters =
        [
            "WMCM_APPSTORE_IOS",
            "WMCM_BITRATE_PROFILES",
            "WMCM_BITRATE_PROFILES_MCU",
            "WMCM_BLOCKED_EXTENSIONS",
            "WMCM_CONVERTER_DISTANCE_MULTIPLIER",
            "WMCM_CONVERTER_FREESLOTS_MULTIPLIER",
            "WMCM_CONVERTER_LIST",
            "WMCM_DATA_WRITER_FLUSH_TIME",
            "WMCM_ENABLE",
            "WMCM_EVENTS_DAYSTOKEEP",
            "WMCM_LOG_DAYS",
            "WMCM_LOG_LEVEL",
            "WMCM_LOG_LEVEL_CLIENT",
            "WMCM_MAX_UPLOAD_SIZE_MB",
            "WMCM_MCU_CHALLENGE",
            "WMCM_MCU_LIST",
            "WMCM_MCU_SCORE_MULTIPLIER_CPU",
            "WMCM_MCU_SCORE_MULTIPLIER_DISTANCE",
            "WMCM_MCU_SCORE_MULTIPLIER_NETWORKLOAD",
            "WMCM_MCU_SCORE_MULTIPLIER_PARTICIPANTS",
            "WMCM_MCU_SCORE_MULTIPLIER_SELECTED",
            "WMCM_MCU_STATUS_INTERVAL",
            "WMCM_MEETING_MAX_DURATION_HOURS",
            "WMCM_MEETING_MIN_DURATION_MINUTES",
            "WMCM_MEETING_NOT_FOUND_REDIRECT_URL",
            "WMCM_PLAYSTORE_ANDROID",
            "WMCM_RECORDING_DAYSTOKEEP",
            "WMCM_SM_CHATROUTER",
            "WMCM_SM_MCUS",
            "WMCM_SM_CONVERTERS",
            "WMCM_SM_CONVERTERSCHEDULE",
            "WMCM_SM_MEETINGS",
            "WMCM_SM_MEETINGUSAGE",
            "WMCM_SM_ROUTER",
            "WMCM_SM_UPLOADEDFILE",
            "WMCM_STATS_DAYSTOKEEP",
            "WMCM_STORAGE_PASSWORD",
            "WMCM_STORAGE_REQUEST_TIMEOUT",
            "WMCM_STORAGE_SERVER_URL",
            "WMCM_SUPPORTED_LANGUAGES",
            "WMCM_UNSUPPORTED_BROWSER_REDIRECT_URL",
            "WMCM_UPLOAD_DOCUMENTS_TO_STORAGE",
            "WMCM_URL_CLOAKING_COOKIE_DURATION",
            "WMCM_URL_CLOAKING_PBX_MIN_VERSION",
            "WMCM_VERSION",
            "WMCM_WEBSOCKET_KEEPALIVE",
            "WMCM_WEBSOCKET_MCU_TIMEOUT",
            "WMCM_WEBSOCKET_RECONNECTTIMEOUT",
            "WMCM_WEBSOCKET_TIMEOUT",
            "WMCM_MCU_CONNECTION_MAX_TIMEOUT",
            "WMCM_MCU_ONBOARD_LIST",
            "WMCM_MCU_REQUEST",

        ];

        /// <summary>
        /// This bridge's copy of its line's property values, compared against the line in Update to
        /// find what changed.
        /// </summary>
        internal readonly WmBridgeParameters _myLocalParams = new();
        /// <summary>
        /// Registry keyed by line ID; every access locks this dictionary, and ClientConnected looks
        /// clients up by DNHash, so a client's DNHash has to match its line ID.
        /// </summary>
        private static readonly Dictionary<int, WmBridge> _bridges = [];
        /// <summary>
        /// Shared by all bridges and filled only in Initialize; its Param objects are edited in
        /// place, so a later full send always carries the current values.
        /// </summary>
        internal static readonly WmBridgeParameters _myGlobalParams = new();

        public string Password
        {
            get;
            private set;
        }

        public int ID
        {
            get;
            private set;
        }

        /// <summary>
        /// not to refer PhoneSystemRoot statically since it could lead to a disposed object
        /// </summary>
        private static IPhoneSystem PhoneSystemRoot => _phoneSystem ?? PhoneSystem.Root;
        private static bool _audioSendingEnabled;
        /// <summary>
        /// Upper limit on the stored length of a transcription or summary; it is never below
        /// MinTranscriptLength once Initialize or ParamUpdated has set it.
        /// </summary>
        private static int _maxTranscriptLength;
        private const int MinTranscriptLength = 100;
        private const int DefaultTranscriptLength = 1000000;
        /// <summary>
        /// Ids already handed to a gateway and waiting for a result. This set and _aiToSend are
        /// only touched under lock(_aiProcessing), so an id is queued, in flight or neither, never
        /// both.
        /// </summary>
        private readonly static HashSet<string> _aiProcessing = [];
        /// <summary>
        /// Audio waiting to be sent, keyed by id: "R" plus the recording id for recordings, "V"
        /// plus the voicemail record ID for voicemails.
        /// </summary>
        private readonly static Dictionary<string, AudioInfo> _aiToSend = [];
        private static Task _sendingThread;
        /// <summary>
        /// Wakes SendAudioInfos; auto-reset, so several Set calls made before the loop wakes up
        /// still lead to a single pass that sends the whole queue.
        /// </summary>
        private readonly static AutoResetEvent _aiReadyToSend = new(false);
        private static IPhoneSystem _phoneSystem;

        private string AuthId = "";       
        /// <summary>
        /// Cleared only by StopAudioSending so the sending loop ends after its next wake-up.
        /// </summary>
        private static bool _working = true;

        /// <summary>
        /// Takes the credentials and the current values of every per-line property from the line;
        /// values that are absent are kept as they are returned, so a later change can be detected
        /// against them.
        /// </summary>
        private WmBridge(ExternalLine el)
        {
            AuthId = el.Number;
            Password = el.AuthPassword;
            ID = el.ID;
            _myLocalParams.Parameters.AddRange(_localParameters.Select(x => new Param { Name = x, Value = el.GetPropertyValue(x) }));
        }

        /// <summary>
        /// Must run before any other static member is used. A missing or non-integer
        /// MAXTRANSCRIPTLENGTH becomes 1000000 and is written back; a number below 100, such as 50,
        /// is raised to 100 and written back. Without an enterprise license, onboard meetings are
        /// forced off.
        /// </summary>
        public static void Initialize(IPhoneSystem root)
        {
            _phoneSystem = root;
            var maxlengthString = _phoneSystem.GetParameterValue("MAXTRANSCRIPTLENGTH");
            if (maxlengthString == null || !int.TryParse(maxlengthString, out var maxlength))
            {
                _maxTranscriptLength = DefaultTranscriptLength;
                _phoneSystem.SetParameter("MAXTRANSCRIPTLENGTH", $"{DefaultTranscriptLength}");
            }
            else
                _maxTranscriptLength = maxlength;

            if (_maxTranscriptLength < MinTranscriptLength)
            {
                _maxTranscriptLength = MinTranscriptLength;
                _phoneSystem.SetParameter("MAXTRANSCRIPTLENGTH", $"{MinTranscriptLength}");
            }


            if (!License.IsEnterprise && _phoneSystem.GetParameterValue("WEBMEETING_ONBOARD") != "0")
            {
                _phoneSystem.SetParameter("WEBMEETING_ONBOARD", "0");
            }
            // Takes one value per mirrored parameter, then adds the three license entries so that
            // DoParamUpdated can later find them by name.
            _myGlobalParams.Parameters.AddRange(_globalParameters.Select(x => new Param { Name = x.Key, Value = root.GetParameterValue(x.Key) }));
            _myGlobalParams.Parameters.Add(new Param { Name = "FACILITYID", Value = License.FacilityId });
            _myGlobalParams.Parameters.Add(new Param { Name = "WM_MAXPARTICIPANTS", Value = License.MaxWebMeetingParticipants.ToString() });
            _myGlobalParams.Parameters.Add(new Param
            {
                Name = "MAINTENANCEEXPIRATION",
                Value = License.ExpiryDate?.ToUniversalTime().ToString("yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture),
            });
            // From here on, license changes are pushed to gateways through License_Changed.
            License.Changed += License_Changed;
            StartAudioSending();
        }

        /// <summary>
        /// Transcription needs a professional license that allows at least 8 simultaneous calls.
        /// </summary>
        private static bool VmailAllowed => License.IsPROF && License.MaxSimCalls >= 8;

        /// <summary>
        /// Starts the sending loop only when the license allows it and the transcribe engine
        /// parameter selects the engine matched here; otherwise the flag stays false and nothing is
        /// queued.
        /// </summary>
        private static void StartAudioSending()
        {
            _audioSendingEnabled = VmailAllowed && PhoneSystemRoot.GetParameterValue("VMAIL_TRANSCRIBE_ENGINE") == "BRIVOLIA";
            if (_audioSendingEnabled)
            {
                _working = true;
                _sendingThread = Task.Run(SendAudioInfos);
            }
        }

        internal static void Stop()
        {
            StopAudioSending();
        }

        /// <summary>
        /// Clears the flag and signals the event so a loop blocked in WaitOne wakes up and returns,
        /// then blocks until the loop ends. Only after that are both queues emptied, so items
        /// queued or in flight at that point are dropped.
        /// </summary>
        private static void StopAudioSending()
        {
            if (_sendingThread != null)
            {

                _working = false;
                _aiReadyToSend.Set();
                _sendingThread.Wait();
                lock (_aiProcessing)
                {
                    _aiToSend.Clear();
                    _aiProcessing.Clear();
                }
                _sendingThread = null;
            }
        }

        internal static void ReloadRecordings()
        {
        }

        /// <summary>
        /// Level 1 is a voicemail and checks only userA. Any other level is a recording and needs
        /// both parties, so a null userB always gives false.
        /// </summary>
        internal static bool TranscribeRequired(int level, string userA, string userB)
        {
            if (level == 1)
            {
                bool retVal = PhoneSystemRoot.IsVMTranscriptionRequired(userA);
                if(retVal)
                    Log.LogTrace("SPEECH {Level} Transcription needed by {UserA}", level, userA);
                else
                    Log.LogTrace("SPEECH {Level} Transcription not needed by {UserA}", level, userA);
                return retVal;
            }
            if (userB == null) return false;
            if (PhoneSystemRoot.IsRecTranscriptionRequired(userA, userB))
            {
                Log.LogTrace("SPEECH {Level} Transcription needed by {UserA} or {UserB}", level, userA, userB);
                return true;
            }
            Log.LogTrace("SPEECH {Level} Transcription not needed by {UserA} or {UserB}", level, userA, userB);
            return false;
        }

        /// <summary>
        /// Acts only on records in the "created" state, and only when sending is enabled and the
        /// license is enterprise. Each record is either marked "success" at once, when no
        /// transcription is needed, or queued and marked "processing", so it is not taken up again.
        /// </summary>
        internal static void UpdateRecordings(Statistics s)
        {
            if (!_audioSendingEnabled || !License.IsEnterprise)
                return;

            if (s["state"] == "created")
            {
                var src = s["CallerDn"] ;
                var org = s["OriginDn"]  ;
                // A non-empty OriginDn replaces CallerDn as the party checked for transcription:
                // CallerDn "100" with OriginDn "200" checks "200".
                if (!string.IsNullOrEmpty(org))
                {
                    if (src != org)
                        src = org;
                };

                if (!TranscribeRequired(2, src , s["CalleeDn"]))
                {
                    s["state"] = "success";
                    s.update();
                    return;
                }

                //path is a subpath of call records root, so we do not need to receive it from WM
                var root = PhoneSystemRoot.GetParameterValue("CALLRECORDSROOT") ?? "";
                string language = PhoneSystemRoot.GetParameterValue("VMAIL_TRANSCRIBE_LANGUAGE") ?? ClientManager.SystemLanguage;
                // Recording 42 gets the id "R42"; the prefix lets ProcessResponseAudioTranscode
                // route the result to the recordings table.
                string id = "R" + s["recording_id"];
                lock (_aiProcessing)
                {
                    // A recording already queued or in flight is skipped without touching its
                    // state.
                    if (_aiProcessing.Contains(id) || _aiToSend.ContainsKey(id))
                        return;

                    var info = new AudioInfo
                    {
                        Id = id,
                        File = Path.Combine(root, s.GetName().Replace('/', Path.DirectorySeparatorChar)),
                        Type = 1,
                        Language = language,
                        CallerNumber = s["CallerNumber"],
                        CallerName = s["CallerName"],
                        CalleeNumber = s["CalleeNumber"],
                        CalleeName = s["CalleeName"]
                    };
                    Log.LogDebug("Prepared {Data} recordings to send", info.File);
                    _aiToSend.Add(id, info);
                    // The state changes inside the lock, after the item is queued, so a concurrent
                    // call for the same id sees it as queued.
                    _aiReadyToSend.Set();
                    s["state"] = "processing";
                    s.update();
                }
            }
        }

        /// <summary>
        /// Reapplies the license rules to the stored parameters, then passes the three license
        /// entries through DoParamUpdated, which notifies the gateways only about values that
        /// actually changed.
        /// </summary>
        private static void License_Changed(object sender, EventArgs e)
        {
            if (!License.IsEnterprise && PhoneSystemRoot.GetParameterValue("WEBMEETING_ONBOARD") != "0")
            {
                PhoneSystemRoot.SetParameter("WEBMEETING_ONBOARD", "0");
            }

            // When the license no longer allows transcription, the engine parameter is switched
            // away from the one that starts the sending loop.
            if (!VmailAllowed && PhoneSystemRoot.GetParameterValue("VMAIL_TRANSCRIBE_ENGINE") == "BRIVOLIA")
                PhoneSystemRoot.SetParameter("VMAIL_TRANSCRIBE_ENGINE", "None");

            DoParamUpdated("FACILITYID", Operation.Updated, License.FacilityId ?? string.Empty);
            DoParamUpdated("WM_MAXPARTICIPANTS", Operation.Updated, License.MaxWebMeetingParticipants.ToString());
            DoParamUpdated("MAINTENANCEEXPIRATION", Operation.Updated, 
                License.ExpiryDate?.ToUniversalTime().ToString("yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture)??"");
        }

        /// <summary>
        /// Entry point for system parameter changes. A non-zero onboard value without an enterprise
        /// license is reverted on a pool thread and not forwarded. The transcript length and
        /// transcribe engine get special handling, and other mirrored names go to DoParamUpdated.
        /// </summary>
        internal static void ParamUpdated(string name, Operation op, string value)
        {
            if (name == "WEBMEETING_ONBOARD" && value != "0" && !License.IsEnterprise)
            {
                Task.Run(() => PhoneSystemRoot.SetParameter("WEBMEETING_ONBOARD", "0"));
                return;
            }
            // A deleted or non-integer value sets the default and writes it back. A value below
            // 100, such as "20", becomes 100 and is written back. In both cases nothing is
            // forwarded in this call. A valid value such as "500" is applied and falls through to
            // be forwarded, because this name is mirrored.
            if (name == "MAXTRANSCRIPTLENGTH")
            {
                if (op == Operation.Deleted || !int.TryParse(value, out var maxlength))
                {
                    _maxTranscriptLength = DefaultTranscriptLength;
                    Task.Run(() => PhoneSystemRoot.SetParameter("MAXTRANSCRIPTLENGTH", $"{DefaultTranscriptLength}"));
                    return;
                }
                else
                {
                    _maxTranscriptLength = maxlength;
                    if (_maxTranscriptLength < MinTranscriptLength)
                    {
                        _maxTranscriptLength = MinTranscriptLength;
                        Task.Run(() => PhoneSystemRoot.SetParameter("MAXTRANSCRIPTLENGTH", $"{MinTranscriptLength}"));
                        return;
                    }
                }
            }


            // Starts or stops the sending loop only when the effective state flips; deleting the
            // parameter counts as disabling. This name is not mirrored, so it is never forwarded.
            if (name == "VMAIL_TRANSCRIBE_ENGINE")
            {
                var newval = op != Operation.Deleted && VmailAllowed && value == "BRIVOLIA";
                if (newval != _audioSendingEnabled)
                {
                    if (newval)
                        StartAudioSending();
                    else
                    { 
                        StopAudioSending();
                        _audioSendingEnabled = false;
                    }
                }
            }
            else if (_globalParameters.ContainsKey(name))
                DoParamUpdated(name, op, value);
        }
        /// <summary>
        /// First throws if the name is not in the shared list, so only names added in Initialize
        /// may be passed. A deletion is stored as null. An unchanged value returns without sending,
        /// and a change edits the shared Param and sends only that entry to all gateways.
        /// </summary>
        private static void DoParamUpdated(string name, Operation op, string value)
        {
            var param = _myGlobalParams.Parameters.First(x => x.Name == name);

            if (op == Operation.Deleted)
            {
                if (param.Value == null)
                    return;
                else
                    param.Value = null;
            }
            else
            {
                if (param.Value == value)
                    return;
                else
                    param.Value = value;
            }

            NotifyAll(new WmBridgeParameters { Parameters = { param } });
        }

        /// <summary>
        /// Serializes once and sends the same bytes to every bridge that has a client; the registry
        /// lock is held for the whole loop.
        /// </summary>
        internal static void NotifyAll(IExtensible msg)
        {
            Log.LogInformation("Sending {Data} to WM Gateway", msg);
            byte[] raw = ClientManager.serializer.Serialize(msg);
            lock (_bridges)
            {
                foreach (var b in _bridges)
                    b.Value._client?.SendNotification(msg, raw);
            }
        }

        /// <summary>
        /// Applies parameters sent by this bridge's gateway. A per-line property whose value
        /// differs from the cached one is set or, when the value is null, deleted on the line.
        /// Other names are written to the system only if they are mirrored and flagged true, and
        /// unknown names are ignored. The cached local values are not changed here.
        /// </summary>
        internal IExtensible ProcessRequestFromClient(WmBridgeParameters message)
        {
            bool changed = false;
            // The line is loaded fresh by ID and disposed at the end of the method; if it is gone,
            // the client gets a not-found acknowledgement and nothing is applied.
            using var el = PhoneSystemRoot.GetByID<DN>(ID) as ExternalLine;
            if (el is null)
            {
                Log.LogWarning("Ignore WmBridgeParameters from client. Cannot find bridge {AuthId}", AuthId);
                return Acknowledges.BridgeNotFound(AuthId);
            }
            foreach (var prm in message.Parameters)
            {
                var cur = _myLocalParams.Parameters.FirstOrDefault(x => x.Name == prm.Name);
                if (cur != null && cur.Value != prm.Value)
                {
                    if (prm.Value == null)
                        el.DeleteProperty(prm.Name);
                    else
                        el.SetProperty(prm.Name, prm.Value);
                    changed = true;
                }
                else
                {
                    if (_globalParameters.TryGetValue(prm.Name, out var hold) && hold)
                    {
                        if (prm.Value == null)
                            PhoneSystemRoot.DeleteParameter(prm.Name, null);
                        else
                            PhoneSystemRoot.SetParameter(prm.Name, prm.Value);
                    }

                }
            }

            // The line is saved once, and only if at least one per-line property changed.
            if (changed)
                el.Save();
            return Acknowledges.Success(null);
        }
        /// <summary>
        /// When the line's number or password changed, the current client is dropped and the method
        /// returns without comparing properties. Otherwise every per-line property is read again,
        /// and only the differing ones are updated in the cache and sent to this bridge's client.
        /// </summary>
        private void Update(ExternalLine el)
        {
            if (AuthId != el.Number || Password != el.AuthPassword)
            {
                Log.LogWarning("[WmBridge] wmbridge credentials have been changed, disconnecting wmbridge client {AuthId}", AuthId);
                AuthId = el.Number;
                Password = el.AuthPassword;
                Disconnect();
                return;
            }

            var result = new WmBridgeParameters();
            foreach (var prm in _myLocalParams.Parameters)
            {
                var newval = el.GetPropertyValue(prm.Name);
                if (newval != prm.Value)
                {
                    prm.Value = newval;
                    result.Parameters.Add(prm);
                }
            }
            if (result.Parameters.Count > 0)
            {
                byte[] raw = ClientManager.serializer.Serialize(result);
                _client?.SendNotification(result, raw);
            }
        }

        private void Disconnect()
        {
            _client?.Disconnect();
            _client = null;
        }

        /// <summary>
        /// Called for each gateway line: a known ID refreshes the existing bridge, an unknown one
        /// creates a bridge without a client.
        /// </summary>
        internal static void AddOrUpdate(ExternalLine el)
        {
            lock (_bridges)
            {
                if (_bridges.TryGetValue(el.ID, out var bridge))
                {
                    bridge.Update(el);
                }
                else
                {
                    _bridges.Add(el.ID, new WmBridge(el));
                }
            }
        }

        /// <summary>
        /// Drops the bridge's client and removes the bridge; an unknown line ID does nothing.
        /// </summary>
        internal static void Remove(ExternalLine bridge)
        {
            Log.LogInformation("[WmBridge] Remove bridge {BridgeNumber}", bridge.Number);
            lock (_bridges)
            {
                if (_bridges.TryGetValue(bridge.ID, out var id))
                {
                    id.Disconnect();
                    _bridges.Remove(bridge.ID);
                }
            }
        }

        /// <summary>
        /// Binds the client to the bridge whose line ID equals its DNHash; returns false, leaving
        /// the client unbound, when no such bridge is registered.
        /// </summary>
        internal static bool ClientConnected(IClient client)
        {
            lock (_bridges)
            {
                if (_bridges.TryGetValue(client.DNHash, out var b))
                {
                    b.TakeClient(client);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Disconnects whatever client the matching bridge holds at the moment.
        /// </summary>
        internal static void RemoveClient(IClient client)
        {
            lock (_bridges)
            {
                if (_bridges.TryGetValue(client.DNHash, out var b))
                {
                    b.Disconnect();
                }
            }
        }
        /// <summary>
        /// Keeps one client per bridge: a different earlier client is disconnected before the new
        /// one replaces it, and taking the same client twice does nothing.
        /// </summary>
        private void TakeClient(IClient client)
        {
            // not interesting how it was before taking
            if (_client != null && _client != client)
                _client.Disconnect();
            _client = client;
        }

        /// <summary>
        /// Linear search by the line number used as AuthId. With no match, FirstOrDefault yields a
        /// pair whose Value is null, so the result is null.
        /// </summary>
        internal static int? BridgeUserToId(string user)
        {
            KeyValuePair<int, WmBridge> p;
            lock (_bridges)
            {
                p = _bridges.FirstOrDefault(x => x.Value.AuthId == user);
            }
            return p.Value?.ID;
        }

        /// <summary>
        /// Answers a client's request for its full state: mirrored and per-line parameters together
        /// in one message, then the conference state for this client. Meeting rows and pollings
        /// then go to every bridge, and the sending loop is woken so audio queued while no client
        /// was present goes out now.
        /// </summary>
        internal void RequestMyInfoReceived()
        {
            var client = _client;
            if (client != null)
            {
                var prms = new WmBridgeParameters();
                prms.Parameters.AddRange(_myGlobalParams.Parameters);
                prms.Parameters.AddRange(_myLocalParams.Parameters);
                byte[] raw = ClientManager.serializer.Serialize(prms);
                client.SendNotification(prms, raw);
                client.SendNotification(ClientManager.allConferences.GetFullState(client.DNHash), default);
                NotifyAll(ObjectModelCache.ScheduledConfStorage.GetMeetingRows());
                NotifyAll(ObjectModelCache.WmPollingConfStorage.GetPollings());
                _aiReadyToSend.Set();
            }
        }

        internal static WmBridge GetBridge(int bridgeId)
        {
            lock (_bridges)
            {
                return _bridges.TryGetValue(bridgeId, out var b) ? b : null;
            }
        }

        /// <summary>
        /// Loads the recording statistics records once and prepares one update command, which is
        /// reused for every result by changing its parameter values. Results that are not marked
        /// successful leave the database alone, but their ids still leave the in-flight set. Ids
        /// that cannot be stored are reported together; an exception stops the loop, and later ids
        /// in the batch stay in flight.
        /// </summary>
        internal static async Task<IExtensible> ProcessResponseAudioTranscode(ResponseAudioTranscode message)
        {
            List<string> errorIds = [];
            try
            {

                using var stats = PhoneSystemRoot.GetAllStatisticsRecords("S_RECORDINGDATA").GetDisposer();

                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    using var dbCommand = new NpgsqlCommand("update recordings set transcription=:transcription, summary=:summary, sentiment_score=:sentimentscore, result=:result where id_recording=:id", connDB);
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("transcription", ""));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("summary", ""));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int?>("sentimentscore", null));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("result", 0));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", 0));
                    await dbCommand.PrepareAsync(token);
                    foreach (var rez in message.TranscodingResults)
                    {

                        if (rez.Success == true)
                        {
                            // The first character routes the result: 'V' goes to voicemail storage
                            // and 'R' to the recordings table. An empty id is skipped, and any
                            // other prefix is ignored without being reported.
                            if (string.IsNullOrEmpty(rez.Id))
                                continue;
                            else if (rez.Id[0] == 'V')
                            {
                                if (!StoreVmailResult(rez))
                                    errorIds.Add(rez.Id);
                            }
                            else if (rez.Id[0] == 'R')
                            {
                                if (int.TryParse(rez.Id[1..], out int id))
                                {
                                    Log.LogInformation("Updating recording with id {Id}", id);
                                    // Text longer than the limit is cut to the limit: with a limit
                                    // of 100, a 250-character transcription keeps its first 100
                                    // characters. A null text stays null.
                                    dbCommand.Parameters["transcription"].Value = _maxTranscriptLength < rez.Transcription?.Length ? rez.Transcription[0.._maxTranscriptLength] : rez.Transcription;
                                    dbCommand.Parameters["summary"].Value = _maxTranscriptLength < rez.Summary?.Length ? rez.Summary[0.._maxTranscriptLength] : rez.Summary;
                                    dbCommand.Parameters["sentimentscore"].Value = rez.SentimentScore;
                                    // Only successful results reach this line, so the stored
                                    // result is always 1.
                                    dbCommand.Parameters["result"].Value = rez.Success == true ? 1 : 0;
                                    dbCommand.Parameters["id"].Value = id;
                                    await DBUtils.ExecuteCommandAsync(dbCommand, token);
                                    // The matching statistics record is marked finished; if it was
                                    // removed in the meantime, the update throws, and that is only
                                    // logged.
                                    var s = stats.FirstOrDefault(x => x["recording_id"] == $"{id}");
                                    if (s != null)
                                        try
                                        {
                                            s["state"] = rez.Success == true ? "success" : "failed";
                                            s.update();
                                        }
                                        catch
                                        {
                                            Log.LogDebug("Cannot update statistics record for {RecId} because it is deleted already", id);
                                        }
                                }
                                else
                                    errorIds.Add(rez.Id);
                            }
                        }
                        lock (_aiProcessing)
                        {
                            _aiProcessing.Remove(rez.Id);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex);
            }
            return errorIds.Count == 0 ? Acknowledges.Success(null) : Acknowledges.OperationFailed("Wrong Id detected: " + string.Join(',', errorIds));
        }
        /// <summary>
        /// Returns false when the text after 'V' is not a number or no voicemail record has that
        /// ID. Otherwise it stores both texts under the same length limit and stores the score as
        /// text, so a null score becomes an empty string.
        /// </summary>
        private static bool StoreVmailResult(AudioTranscode rez)
        {
            if (int.TryParse(rez.Id[1..], out var id))
            {
                Log.LogInformation("Updating S_VOICEMAIL with id {Id}", id);
                using var s = PhoneSystemRoot.GetByID("S_VOICEMAIL", id);
                if (s != null)
                {
                    s.clearall();
                    s["transcription"] = _maxTranscriptLength < rez.Transcription?.Length ? rez.Transcription[0.._maxTranscriptLength]: rez.Transcription;
                    s["summary"] = _maxTranscriptLength < rez.Summary?.Length ? rez.Summary[0.._maxTranscriptLength]: rez.Summary;
                    s["sentiment_score"] = $"{rez.SentimentScore}";
                    s["result"] = rez.Success == true ? "1" : "0";
                    s.update();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns null for a voicemail whose result is already "1". The file is built as
        /// VOICEMAILBOX_PATH/Extensions/&lt;record name&gt;.wav, with the name's '/' replaced, so a
        /// name such as "100/msg1" becomes Extensions, 100, msg1.wav under that root.
        /// </summary>
        private static AudioInfo ConvertVmToAudioInfo(Statistics s)
        {
            if (s["result"] == "1")
                //already transcoded
                return null;
            string vmfolder = PhoneSystemRoot.GetParameterValue("VOICEMAILBOX_PATH") ?? "";
            string language = PhoneSystemRoot.GetParameterValue("VMAIL_TRANSCRIBE_LANGUAGE") ?? ClientManager.SystemLanguage;

            var info = new AudioInfo
            {
                Id = $"V{((IOMSnapshot)s).ID}",
                File = Path.Combine(vmfolder, "Extensions", s.GetName().Replace('/', Path.DirectorySeparatorChar) + ".wav"),
                Type = AudioPriority.Voicemail,
                Language = language,
                CallerNumber = s["caller"],
                CallerName = s["caller_name"],
                CalleeNumber = s["callee"]
            };
            
            // The callee name is filled in only when the callee number belongs to an extension;
            // otherwise it stays unset.
            using var dn = PhoneSystemRoot.GetDNByNumber(info.CalleeNumber);
            if (dn is Extension ext)
                info.CalleeName = ext.GetName();
            return info;
        }
        /// <summary>
        /// Queues a new voicemail when sending is enabled and its callee needs transcription.
        /// Unlike recordings, no enterprise license check is done here. A duplicate id that is
        /// already queued or in flight is ignored.
        /// </summary>
        internal static void NewVmailCreated(Statistics s)
        {
            if (!_audioSendingEnabled )
                return;
            
            if ( !TranscribeRequired(1, s["callee"], null))
                return;

            var info = ConvertVmToAudioInfo(s);
            if (info is null)
                return;

            Log.LogDebug("new vmail is prepared to send: Id={Id}, File={Filename}", info.Id, info.File);
            lock (_aiProcessing)
            {
                if (_aiProcessing.Contains(info.Id) || _aiToSend.ContainsKey(info.Id))
                    return;

                _aiToSend.Add(info.Id, info);
                _aiReadyToSend.Set();
            }
        }

        /// <summary>
        /// Each wake-up sends the whole queue in one request to the client of the first registered
        /// bridge. On success the ids move to the in-flight set. If the send fails they stay queued
        /// until the next signal.
        /// </summary>
        private static async Task SendAudioInfos()
        {
            while (_working)
            {
                _aiReadyToSend.WaitOne();
                if (!_working)
                    return;

                IClient client = null;
                lock (_bridges)
                {
                    // Only the first entry of the registry is used; if it has no client, the loop
                    // waits even when another bridge is connected.
                    client = _bridges.FirstOrDefault().Value?._client;
                }
                if (client != null)
                {
                    var req = new RequestAudioTranscode();

                    lock (_aiProcessing)
                    {
                        // The send happens while the queue lock is held, so nothing can be added
                        // between building the request and moving the ids; an empty queue still
                        // sends a request with no files.
                        req.AudioFiles.AddRange(_aiToSend.Values);
                        Log.LogDebug("{Count} audio files will be sent to Gateway client", req.AudioFiles.Count);
                        if (client.SendNotification(req, default))
                        {
                            foreach (var s in _aiToSend)
                            {
                                _aiProcessing.Add(s.Key);
                            }
                            _aiToSend.Clear();
                        }
                    }
                }
                else
                {
                    // Without a client, the loop waits one second and signals itself, so it keeps
                    // polling until a client appears or sending is stopped.
                    await Task.Delay(1000);
                    _aiReadyToSend.Set();
                }
            }
        }
        /// <summary>
        /// Returns a copy of the dictionary's values taken under the lock; later registry changes
        /// do not show through it.
        /// </summary>
        internal static IEnumerable<WmBridge> AllBridges { 
            get {
                lock(_bridges)
                {
                    return _bridges.Values.ToList();
                }
            }
        }
    }
}
