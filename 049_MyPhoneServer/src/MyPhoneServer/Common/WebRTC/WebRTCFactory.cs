/*
 * Keeps browser call endpoints on the phone server. A static table maps each staff session ID to
 * that session's own line handler, while anonymous and meeting-bridge sessions share one bridge
 * line held by the singleton factory. Register and SDP-change requests arrive through the static
 * process methods, which check that endpoints are allowed, choose the staff table or the bridge by
 * client type, and forward the request to the handler. Update starts the media gateway from
 * tracked system parameters and is reached through Instance, Init, ParamUpdated and OMConnect;
 * disconnects and a disallowing setting stop it. The bridge line is built on demand from the
 * single qualifying external line and is rebuilt when that line changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

using SOLLAVEX.Configuration;

using MyPhone.Notifications;
using ProtoBuf;

using Microsoft.Extensions.Logging;
using LoggerNet;

using TalleTra;
using Microsoft.Extensions.Hosting;

namespace MyPhoneServer.Common.WebRTC
{
    /// <summary>
    /// Singleton that holds the gateway state and the shared bridge. Its instance methods lock on
    /// the object itself, and because the lock is re-entrant for one thread, Update can call
    /// GetWebMeetingBridge while already holding it.
    /// </summary>
    internal class WebRTCFactory
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.WebRTC");

        /// <summary>
        /// Staff endpoints keyed by session ID, at most one handler per session. It is static, so
        /// every access path sees the same table whatever the instance state.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MyPhoneWebRTCLineHandler> webRTCLines = new ConcurrentDictionary<string, MyPhoneWebRTCLineHandler>();
        /// <summary>
        /// The only factory object; callers reach it through Instance so that the gateway is
        /// started before use.
        /// </summary>
        internal static readonly WebRTCFactory _instance = new WebRTCFactory();

        /// <summary>
        /// Parameters whose change restarts or stops the gateway, each with its fallback value.
        /// ParamUpdated ignores names not listed here, and a null fallback means a missing system
        /// value stays null.
        /// </summary>
        private readonly Dictionary<string, string> paramsToTrack = new Dictionary<string, string>
        {
            {"ALLOW_MYPHONE_WEBRTC_ENDPOINT","0"},
            {"CMEXTERNALADDRESS",null},
            {"CMEXTERNALINTERFACE",null},
            {"STUN_RESOLVED_PUBLIC_IP",null},

            {"WEBRTC_SIP_BINDING_INTERFACE","127.0.0.1"},
            {"WEBRTC_SIP_PORT","5063"},

            {"WEBRTC_RTP_FIRST_PORT","8256"},
            {"WEBRTC_RTP_LAST_PORT","8499"},

            {"WEBRTC_WRTC_FIRST_PORT","9256"},
            {"WEBRTC_WRTC_LAST_PORT","9499"},

            {"WEBRTC_MAXVIDEO_BANDWIDTH","1024"},
            {"WEBRTC_EXTENDED_LOG",""},

            {"WEBRTC_ALLOW_ODD_VIDEO_PORT","1"},
            {"WEBRTC_EXTENDED_LOG_LEVEL","0"},

            {"WEBRTC_ALLOW_SMS", "0" },
            {"WEBRTC_ALLOW_PARTY_INFO", "1" },

            { "DEFAULT_LIVE_CHAT_CALLER_ID", "LiveChat" },


            {"WEBRTC_ENABLE_ICE_LITE", "1" },

        };

        /// <summary>
        /// Holds the result of the last EndPointFactory.InitializeEx call. Init,
        /// GetWebMeetingBridge and the teardown paths all check it, so it must be cleared whenever
        /// the gateway is deinitialized.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Built on demand under the lock by GetWebMeetingBridge and cleared by ResetBridge once
        /// its line is destroyed.
        /// </summary>
        private WebMeetingBridgeLineHandler webMeetingBridge = null;

        /// <summary>
        /// Refreshed from DEFAULT_LIVE_CHAT_CALLER_ID on each Update and applied when an anonymous
        /// visitor sends no caller ID.
        /// </summary>
        private static string DefaultLiveChatCallerId { get; set; } = "LiveChat";
        private static string DefaultWmBridgeCallerId { get; set; } = "WebMeeting";

        /// <summary>
        /// Handles a register or unregister request for the calling session and always returns an
        /// acknowledge. If endpoints are disallowed or the client has no session, nothing is
        /// changed and NoPermission is returned.
        /// </summary>
        public static IExtensible processRequestRegisterWebRTCEndpoint(RequestRegisterWebRTCEndpoint msg, IClient client)
        {
            Log.LogInformation("RequestRegisterWebRTCEndpoint({Value}) from {UserId}@{SessionId}", msg.register.GetValueOrDefault(), client.UserID, client.Session?.SessionID4Log);
            if (ClientManager.AllowWebrtcEndpoint && client.Session != null)
            {


                // An existing staff line for this session is reused, and no new line is created
                // for it.
                MyPhoneWebRTCLineHandler eld = null;
                if (client.Session.SessionID != null && webRTCLines.TryGetValue(client.Session.SessionID, out eld))
                {
                    // Only an explicit true re-registers the line. A null or false register flag
                    // unregisters it, but the handler stays in the table.
                    if (msg.register==true)
                    { eld.Register(); return Acknowledges.Success("Re-registered"); }

                    eld.Unregister(); return Acknowledges.Success("Unregistered");

                }

                // With no existing line, only a register request can create one; anything else
                // falls through to RequiredFieldIsEmpty below.
                if (msg.register.GetValueOrDefault())
                {
                    switch (client.Session.ClientType)
                    {
                        // Anonymous and meeting-bridge clients get no line of their own. They are
                        // attached as sessions on the shared bridge, and the client is told it is
                        // not registered whenever that attach fails.
                        case ClientTypes.Anonymous:
                        case ClientTypes.WmBridge:
                            var webbridge = Instance()?.GetWebMeetingBridge();
                            if (webbridge == null)
                            {
                                ClientManager.NotifyClient(client, new MyWebRTCEndpoint() { Action = ActionType.FullUpdate, isWebRTCEnpointRegistered = false });
                                return Acknowledges.InvalidOperation("WebMeeting bridge is not available");
                            }
                            if (webbridge.RegisterWmClient(client))
                            {
                                return Acknowledges.Success("WebMeeting caller limited usage");
                            }
                            ClientManager.NotifyClient(client, new MyWebRTCEndpoint() { Action = ActionType.FullUpdate, isWebRTCEnpointRegistered = false });
                            return Acknowledges.NoPermission("Unknown user");
                        default:
                            // Both IDs must be present before a line is created, because the
                            // session ID becomes the table key and the user ID names the
                            // extension.
                            if (client.Session.SessionID == null || client.UserID == null) return Acknowledges.OperationFailed("Client SessionID is null for client " + client.UserID + ". Request 'RequestRegisterWebRTCEndpoint' is ignored.");
                            try
                            {
                                // Returns null when the extension is not found or its
                                // ALLOW_MYPHONE_WEBRTC_ENDPOINT property is "0", which leads to
                                // the failure branch below.
                                eld = CreateExtensionEndPoint(msg.NeedsRegistration.GetValueOrDefault(true), client.UserID, client.Session.SessionID, client.Session.UserHostAddress, new CallOwner.MakeCallDestination(client));
                                if (eld?.Phone != null)
                                {
                                    // A concurrent request for the same session may have added its
                                    // own line first. In that case the freshly built one is
                                    // destroyed and the existing one is kept, yet success is still
                                    // returned.
                                    if (webRTCLines.TryAdd(client.Session.SessionID,eld))
                                    {
                                        eld.Register();
                                    }
                                    else
                                    {
                                        // KeepAlive keeps the handler object reachable until
                                        // Destroy has returned.
                                        eld.Destroy();
                                        GC.KeepAlive(eld);
                                    }
                                    return Acknowledges.Success("WebRTC endpoint created for " + client.UserID + "@" + client.Session.SessionID4Log);
                                }
                                else
                                {
                                    return Acknowledges.OperationFailed("WebRTC endpoint creation failed for " + client.UserID + "@" + client.Session.SessionID4Log);
                                }
                            }
                            catch (Exception exception)
                            {
                                Log.LogException(exception, "processRequestRegisterWebRTCEndpoint");
                                // Anonymous callers get a plain failure with no exception details,
                                // while other clients get the exception text.
                                if (client.Session.ClientType == ClientTypes.Anonymous) return Acknowledges.OperationFailed();
                                return Acknowledges.ExceptionOccured(exception, "processRequestRegisterWebRTCEndpoint");
                            }
                    }
                }
                return Acknowledges.RequiredFieldIsEmpty("No active WebRTC registration", "register");

            }

            return Acknowledges.NoPermission("WebRTC: Disabled");
        }

        /// <summary>
        /// Kinds of SDP change request, derived only from the destination, the replaced connection
        /// ID and the message ID.
        /// </summary>
        private enum ChangeSDPType
        {
            MALFORMED,
            DIRECT_CALL,
            PICKUP_CALL,
            BARGEIN_CALL,
            NEGOTIATION,
            NOTFOUND,
        }

        /// <summary>
        /// Classifies an SDP change request and, for pickup or barge-in, finds the call connection
        /// being taken over. A null Id is always MALFORMED, a nonzero Id is always NEGOTIATION, and
        /// an Id of 0 starts a new call.
        /// </summary>
        private static (ChangeSDPType, ActiveConnection) VerifyChangeSDPRequest(RequestWebRTCChangeSDPState msg, IClient client)
        {
            ResponseAcknowledge un;
            // The barge-in destinations differ from the others only when Id is 0 and a replace ID
            // is given. Example: destination "Whisper", replace_connection_id 42 and Id 0 give
            // BARGEIN_CALL with connection 42 looked up for CC_BargeIn. The same values with
            // destination "200" give PICKUP_CALL, trying CC_Pickup first and then CC_Drop with the
            // other flag.
            var res = msg.destination_number switch
            {
                "BargeIn" or "Listen" or "Whisper" =>
                    msg.replace_connection_id switch
                    {
                        null or 0 => msg.Id switch
                        {
                            null => (ChangeSDPType.MALFORMED, default(ActiveConnection)),
                            0 => (ChangeSDPType.DIRECT_CALL, default(ActiveConnection)),
                            _ => (ChangeSDPType.NEGOTIATION, default(ActiveConnection)),
                        },
                        _ => msg.Id switch
                        {
                            null => (ChangeSDPType.MALFORMED, default(ActiveConnection)),
                            0 => (ChangeSDPType.BARGEIN_CALL, ClientManager.FindCallConnection(client, msg.replace_connection_id, false, ConnectionCapabilities.CC_BargeIn, out un)),
                            _ => (ChangeSDPType.NEGOTIATION, default(ActiveConnection))
                        }
                    },
                _ => msg.replace_connection_id switch
                {
                    null or 0 => msg.Id switch
                    {
                        null => (ChangeSDPType.MALFORMED, default(ActiveConnection)),
                        0 => (ChangeSDPType.DIRECT_CALL, default(ActiveConnection)),
                        _ => (ChangeSDPType.NEGOTIATION, default(ActiveConnection))
                    },
                    _ => msg.Id switch
                    {
                        null => (ChangeSDPType.MALFORMED, default(ActiveConnection)),
                        0 => (ChangeSDPType.PICKUP_CALL, ClientManager.FindCallConnection(client, msg.replace_connection_id, false, ConnectionCapabilities.CC_Pickup, out un) ?? ClientManager.FindCallConnection(client, msg.replace_connection_id, true, ConnectionCapabilities.CC_Drop, out un)),
                       _ => (ChangeSDPType.NEGOTIATION, default(ActiveConnection))
                    }
                }

            };

            // A pickup or barge-in whose connection lookup returned null is turned into NOTFOUND,
            // so callers never get those kinds without a connection.
            switch (res.Item1)
            {
                case ChangeSDPType.PICKUP_CALL:
                case ChangeSDPType.BARGEIN_CALL:
                    if (res.Item2 !=null) break;
                    return (ChangeSDPType.NOTFOUND, default(ActiveConnection));
            }
            return (res.Item1,res.Item2);
        }
        

        /// <summary>
        /// Routes an SDP offer or answer either to the caller's staff line or to the shared bridge.
        /// Unlike the register path, a disabled gateway is reported with a
        /// ResponseWebRTCChangeSDPState rather than an acknowledge.
        /// </summary>
        public static IExtensible processRequestWebRTCChangeSDPState(RequestWebRTCChangeSDPState msg, IClient client)
        {
            if (!ClientManager.AllowWebrtcEndpoint) return new ResponseWebRTCChangeSDPState() { Success = false, Message = "WebRTC: Disabled" };
            if (client.Session==null) return Acknowledges.NoPermission();
            var (callType, connection) = VerifyChangeSDPRequest(msg, client);

            // Rejecting MALFORMED here ensures msg.Id is non-null in the Id!.Value uses below.
            if (callType == ChangeSDPType.MALFORMED || callType == ChangeSDPType.NOTFOUND)
            { 
                Log.LogError("WebRTC: rejecting change SDP request {CallType}.{MessageId}.{Value}.({Id})", callType, msg.Id, msg.sdpType, msg.replace_connection_id);
                return new ResponseWebRTCChangeSDPState() {Success=false,Message="Requested connection is not found"};
            }

            Log.LogInformation("WebRTC: processing {CallType}.{MessageId}.{Value}.({Id}) - '{Data}'", callType, msg.Id, msg.sdpType, msg.replace_connection_id, connection);

            switch (client.Session.ClientType)
            {
                case ClientTypes.Anonymous:
                case ClientTypes.WmBridge:
                    // Visitors may only place direct calls or negotiate. Taking over another call
                    // is refused even when the lookup succeeded.
                    if (callType == ChangeSDPType.PICKUP_CALL || callType == ChangeSDPType.BARGEIN_CALL) return new ResponseWebRTCChangeSDPState() { Success = false, Message = "Access denied" };
                    // A missing caller ID gets a per-type default: DefaultLiveChatCallerId for
                    // anonymous visitors and DefaultWmBridgeCallerId for bridge clients. The
                    // request message itself is changed.
                    if (msg.CallerID == null && client.Session.ClientType == ClientTypes.Anonymous)
                        msg.CallerID = DefaultLiveChatCallerId;
                    if (msg.CallerID == null && client.Session.ClientType == ClientTypes.WmBridge)
                        msg.CallerID = DefaultWmBridgeCallerId;

                    WebMeetingBridgeLineHandler bridge_line = Instance()?.GetWebMeetingBridge();
                    // The bridge routes by session ID to the visitor's session. A missing bridge,
                    // or one that cannot be built, gives "Bridge is not available".
                    return bridge_line?.ChangeSDPState(client.Session.SessionID, msg.Id!.Value, msg.sdpType, msg.transactionId, msg.sdp, msg.destination_number, msg.CallerDisplayName, msg.CallerID, null) ?? new ResponseWebRTCChangeSDPState() { Success = false, Message = "Bridge is not available" };

                default:
                    // Staff clients must have registered a line first. The connection found by
                    // VerifyChangeSDPRequest is passed on so the line can pick up or barge in on
                    // it.
                    return (client.Session.SessionID != null && webRTCLines.TryGetValue(client.Session.SessionID, out MyPhoneWebRTCLineHandler myphoneline)) ? myphoneline.ChangeSDPState(msg.Id!.Value, msg.sdpType, msg.transactionId, msg.sdp, msg.destination_number, msg.CallerDisplayName, msg.CallerID, connection) : new ResponseWebRTCChangeSDPState() { Success = false, Message = "WebRTC line is not registered" };

            }


        }
        /// <summary>
        /// Closes whatever endpoint the session owns: a staff line if the table has one, otherwise
        /// its visitor session on the bridge. Sessions with neither are only logged.
        /// </summary>
        public void EndSession(string session)
        {
            var trc_session = session.Truncate4Log();
            Log.LogInformation("{Value} - closing WebRTC device/session", trc_session);
            // Removing before EndSession means a second call for the same session finds nothing
            // and falls through to the bridge branch.
            if (webRTCLines.TryRemove(session, out MyPhoneWebRTCLineHandler myphoneline))
            {
                Log.LogInformation("{Value} - closing WebRTC device", trc_session);
                myphoneline.EndSession();
                GC.KeepAlive(myphoneline);
                Log.LogInformation("{Value} - WebRTC device has been closed", trc_session);
            }
            else
            {
                // This may build the bridge if it is not built yet. An unknown session is then
                // ignored by the bridge's own EndSession.
                WebMeetingBridgeLineHandler bridge_line = GetWebMeetingBridge();
                bridge_line?.EndSession(session);
            }

            Log.LogInformation("{Value} - WebRTC device/session has been closed", trc_session);
        }


        /// <summary>
        /// Makes sure the gateway has been started before handing out the singleton. It returns
        /// null only if Init threw.
        /// </summary>
        internal static WebRTCFactory Instance() => _instance.Init();


        /// <summary>
        /// Stops the bridge and the gateway when the connection to the object model is lost.
        /// Clearing _initialized lets the next OMConnect or Instance call start the gateway again
        /// through Update.
        /// </summary>
        internal void OMDisconnected()
        {
            try
            {
                if (_initialized)
                {
                    Log.LogInformation("WebRTC gateway stopped");
                    webMeetingBridge?.Destroy();

                    Log.LogInformation("Shutddown WebRTC gateway");
                    _initialized = false;
                    EndPointFactory.Deinitialize();
                }
            }
            catch
            {
                Log.LogWarning("Failed to handle disconnect event");
            }
        }
        /// <summary>
        /// Starts the gateway only if it is not already running; errors are logged and not
        /// rethrown.
        /// </summary>
        internal void OMConnect()
        {
            try
            {
                if (!_initialized) Init();
            }
            catch
            {
                Log.LogWarning("Failed to handle connect event");
            }
        }

        /// <summary>
        /// Looks up a tracked parameter. A system value wins, then the fallback from paramsToTrack,
        /// and a name in neither gives null. Example: with WEBRTC_SIP_PORT unset it returns "5063".
        /// </summary>
        string ValueOrDefault(string param_name)
        {
            var value = PhoneSystem.Root.GetParameterValue(param_name);
            if (value != null) return value;
            paramsToTrack.TryGetValue(param_name, out value);
            return value;
        }

        /// <summary>
        /// Only the exact text "1" counts as true, so a value such as "true" reads as false.
        /// </summary>
        bool GetBoolValue(string paramName) => ValueOrDefault(paramName) == "1";

        /// <summary>
        /// A missing or unparsable value gives 0. For example, an empty string or null yields 0.
        /// </summary>
        int GetIntValue(string paramName) => int.TryParse(ValueOrDefault(paramName), out var value) ? value : 0;

        string GetValue(string paramName) => ValueOrDefault(paramName);

        /// <summary>
        /// Any change to a tracked parameter reruns the whole Update, whatever the new value is.
        /// </summary>
        internal void ParamUpdated(string param_name)
        {
            if (paramsToTrack.ContainsKey(param_name)) Update();
        }

        /// <summary>
        /// Brings the gateway in line with the current settings under the object lock. When
        /// endpoints are allowed it reinitializes with every tracked value; otherwise it tears a
        /// running gateway down. Failures are logged and swallowed, which leaves _initialized as it
        /// was.
        /// </summary>
        void Update()
        {
            lock (this)
            {
                try
                {

                    // Keeps the previous caller ID only when the lookup returns null.
                    DefaultLiveChatCallerId = GetValue("DEFAULT_LIVE_CHAT_CALLER_ID") ?? DefaultLiveChatCallerId ;
                    if (ClientManager.AllowWebrtcEndpoint)
                    {

                        var connectivityMethod = "";

                        // The public address is CMEXTERNALADDRESS unless that is null or empty, in
                        // which case STUN_RESOLVED_PUBLIC_IP is used. connectivityMethod is
                        // assigned inside the condition so the first lookup is reused. The call
                        // runs again on every tracked change, even when the gateway is already up.
                        _initialized = EndPointFactory.InitializeEx(   string.IsNullOrEmpty(connectivityMethod = GetValue("CMEXTERNALADDRESS"))?GetValue("STUN_RESOLVED_PUBLIC_IP"): connectivityMethod
                                                                ,GetValue("CMEXTERNALINTERFACE"),
                                                                GetValue("WEBRTC_SIP_BINDING_INTERFACE"),
                                                                GetIntValue("WEBRTC_SIP_PORT"),
                                                                GetIntValue("WEBRTC_RTP_FIRST_PORT"),
                                                                GetIntValue("WEBRTC_RTP_LAST_PORT"),
                                                                GetIntValue("WEBRTC_WRTC_FIRST_PORT"),
                                                                GetIntValue("WEBRTC_WRTC_LAST_PORT"),
                                                                GetIntValue("WEBRTC_MAXVIDEO_BANDWIDTH"),
                                                                GetValue("WEBRTC_EXTENDED_LOG"),

                                                                GetBoolValue("WEBRTC_ALLOW_ODD_VIDEO_PORT"),
                                                                GetIntValue("WEBRTC_EXTENDED_LOG_LEVEL"),
                                                                allowSMS:GetBoolValue("WEBRTC_ALLOW_SMS"),
                                                                allowPartyInfo:GetBoolValue("WEBRTC_ALLOW_PARTY_INFO"),
                                                                use_icelite:GetBoolValue("WEBRTC_ENABLE_ICE_LITE"));

                        // With _initialized now set, this tries to build the bridge. A missing
                        // bridge only produces a warning and does not fail the gateway.
                        if (!_initialized || GetWebMeetingBridge() == null)
                        {
                            Log.LogWarning("WebMeetingBridge is not found");
                        }
                        else
                        {
                            Log.LogInformation("WebRTC gateway initialized");
                        }
                        return;
                    }
                    // Reached only when endpoints are disallowed. Teardown runs only if the
                    // gateway was started.
                    if (_initialized)
                    {
                        Log.LogInformation("WebRTC gateway stopped");
                        // The handlers are copied to a list first so the loop runs over a fixed
                        // set. Each line is ended and its client told it is no longer registered,
                        // with an empty contact.
                        foreach(var x in webRTCLines.Select((x) => x.Value).ToList())
                        {
                            x.EndSession();
                            x.Notify(new MyWebRTCEndpoint() { Action = ActionType.Updated, isWebRTCEnpointRegistered = false, DeviceContact = ""});
                        }
                        webMeetingBridge?.Destroy();
                        Log.LogInformation("Shutddown WebRTC gateway");
                        _initialized = false;
                        EndPointFactory.Deinitialize();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Failed to update WebRTCEndpoint. WebRTC endpoints are not available");
                }

            }
        }

        /// <summary>
        /// Runs Update only while the gateway is not started and returns this instance. Because
        /// Update swallows its own errors, an instance is returned even when the start failed.
        /// </summary>
        internal WebRTCFactory Init()
        {
            try
            {
                if (!_initialized)
                {
                    Update();
                }
            }
            catch
            {
                return null;
            }
            return this;
        }

        /// <summary>
        /// Builds a staff line for the extension unless the extension is missing or its
        /// ALLOW_MYPHONE_WEBRTC_ENDPOINT property is "0". Any other value, including an unset one,
        /// allows it.
        /// </summary>
        public static MyPhoneWebRTCLineHandler CreateExtensionEndPoint(bool needsRegistration, string extensionNumber, string SessionID, string userIP, CallOwner.MakeCallDestination allowedDestinations)
            => ObjectModel.InvokeOnDNType(extensionNumber, (Extension extension) =>
                  (extension != null && extension.GetPropertyValue("ALLOW_MYPHONE_WEBRTC_ENDPOINT") != "0") ? new MyPhoneWebRTCLineHandler(needsRegistration, extension, SessionID, userIP, allowedDestinations) : null);


        /// <summary>
        /// Clears the stored bridge only if it is still the one passed in, so a callback from an
        /// old bridge cannot wipe out a newer one.
        /// </summary>
        void ResetBridge(WebMeetingBridgeLineHandler webMeetingBridgeLineHandler)
        {
            lock (this)
            {
                if (webMeetingBridgeLineHandler == webMeetingBridge) webMeetingBridge = null;
            }
        }

        /// <summary>
        /// The single SIP line that all anonymous and meeting-bridge visitors call through. Each
        /// visitor is a WmUserSession keyed by session ID, and the line itself is created by
        /// EndPointFactory with this object as its event handler.
        /// </summary>
        internal class WebMeetingBridgeLineHandler : IWebRTCLineHandler
        {
            /// <summary>
            /// A visitor's call owner. Its DN is the bridge line number and its phone is the shared
            /// bridge line instead of a line of its own.
            /// </summary>
            class WmUserSession : CallOwner
            {
                public WmUserSession(string dn, string clientID, string session, string IP, MakeCallDestination defaultDestination) :
                    base(dn, session, IP, defaultDestination) => ClientID = clientID;

                /// <summary>
                /// Resolved on each access, so after the bridge is rebuilt a session uses the new
                /// line, and it gets null while no bridge exists.
                /// </summary>
                internal override WebRTCLine Phone => WebRTCFactory.Instance()?.GetWebMeetingBridge()?.myLine;

                internal string ClientID { get; set; }
                public override void EndSession() => SinkCalls();

                /// <summary>
                /// Fills in the default display name, then adds the prefix when one is set.
                /// Example: prefix "Chat" and an empty request with default "Guest" give "Chat:
                /// Guest".
                /// </summary>
                public override string AdjustCallerDisplayName(string requestedDisplayName)
                {
                    if (string.IsNullOrEmpty(requestedDisplayName)) requestedDisplayName = CallDestination.DefaultDisplayName;
                    if (!string.IsNullOrEmpty(CallDestination.DisplayNamePrefix)) return CallDestination.DisplayNamePrefix + ": " + requestedDisplayName;
                    return requestedDisplayName;
                }
                /// <summary>
                /// A forced session ID takes priority over everything, with an empty string when
                /// the session ID is null. Otherwise the requested ID is used, and when that is
                /// empty the bridge line number.
                /// </summary>
                public override string AdjustCallerID(string requestedCallerID)
                {
                    if (CallDestination.ForceSessionIDAsCallerID) return SessionID ?? "";
                    if (!string.IsNullOrEmpty(requestedCallerID)) return requestedCallerID;
                    return DNNumber;
                }

            }

            /// <summary>
            /// Visitor sessions on this bridge, keyed by session ID. Entries are added by
            /// RegisterWmClient and removed by EndSession.
            /// </summary>
            readonly ConcurrentDictionary<string, WmUserSession> sessions = new ConcurrentDictionary<string, WmUserSession>();
            WebRTCLine myLine;
            readonly int myHash;
            readonly string myUser;
            readonly string myAuthID;
            readonly string myAuthPassword;

            /// <summary>
            /// Registers the bridge against the local SIP port, SIPPORT or 5060 when unset, using
            /// the external line's number and credentials. If CreateWebRTCLine returns null, the
            /// handler exists but has no line and refuses SDP changes.
            /// </summary>
            internal WebMeetingBridgeLineHandler(int hash, string User, string AuthID, string AuthPassword)
            {
                myHash = hash;
                myUser = User;
                myAuthID = AuthID;
                myAuthPassword = AuthPassword;

                var OM = (PhoneSystem.Root.GetParameterValue("SIPPORT") ?? "5060");
                var OMexternal = "127.0.0.1:" + OM;
                var cfg = new WebRTCLineCfg(AuthPassword, AuthID, User, OMexternal, OMexternal);

                myLine = EndPointFactory.CreateWebRTCLine(cfg, this);
                myLine?.Register();
            }

            /// <summary>
            /// Callback for when the line is gone. The line reference is dropped so ChangeSDPState
            /// fails from then on, and the factory releases this bridge so the next lookup can
            /// build a fresh one.
            /// </summary>
            public void Destroyed()
            {
                myLine = null;
                Log.LogInformation("WebRTC Meeting DN.{HashValue}.{User} Destroyed", myHash, myUser);
                WebRTCFactory.Instance()?.ResetBridge(this);
            }

            /// <summary>
            /// Adds an anonymous or bridge client as a visitor session. It returns true even when
            /// the session already existed, but sends the registered notification only on the first
            /// add.
            /// </summary>
            internal bool RegisterWmClient(IClient client)
            {
                if (client.UserID == null || client.Session == null) return false;

                switch (client.Session.ClientType)
                {
                    case ClientTypes.Anonymous:
                    case ClientTypes.WmBridge:
                        var session = new WmUserSession(myUser, client.UserID, client.Session.SessionID, client.Session.UserHostAddress, new CallOwner.MakeCallDestination(client));
                        if (sessions.TryAdd(client.Session.SessionID, session)) { session.Notify(new MyWebRTCEndpoint() { Action = ActionType.FullUpdate, isWebRTCEnpointRegistered = true }); }
                        return true;
                    default: return false;

                }
            }

            /// <summary>
            /// The bridge only places outgoing calls. An incoming call is handed to SinkCall and
            /// then terminated, and KeepAlive holds the call object until terminate returns.
            /// </summary>
            public void IncomingCall(WebRTCEndPoint call, string destination, string caller, string callerDisplayName)
            {
                Log.LogInformation("Incoming calls are not supported by WebRTC bridge. Call is terminating");
                CallOwner.SinkCall(call);

                call.terminate();
                GC.KeepAlive(call);
            }

            public void Registered(string registeredContact) => Log.LogInformation("WeMeeting bridge registered. DN.{HashValue}.{User} CONTACT=[{Value}]", myHash, myUser, registeredContact);

            public void Unregistered(int code) => Log.LogInformation("WeMeeting bridge unregistered. DN.{HashValue}.{User} reasoncode={Value}", myHash, myUser, code);

            /// <summary>
            /// Forwards the SDP change to the visitor's session. It fails with "Unknown session"
            /// when the line is gone or the session never registered.
            /// </summary>
            internal ProtoBuf.IExtensible ChangeSDPState(string session, int callid, WebRTCEndpointSDPState? newstate, int? transactionId, string sdp, string destination, string CN, string CID, ActiveConnection pickup)
            {

                if (myLine != null && sessions.TryGetValue(session, out WmUserSession ws))
                {
                    return ws.ChangeSDPState(callid, newstate, transactionId, sdp, destination, CN, CID, pickup);
                }
                return new ResponseWebRTCChangeSDPState() { Success = false, Message = "Unknown session" };
            }
            /// <summary>
            /// Checks a changed external line against this bridge. It returns false after
            /// destroying the line when the line was deleted, no longer qualifies as the bridge, or
            /// has new credentials. Lines with a different hash code return true.
            /// </summary>
            public bool Verify(DN extline, bool deleted)
            {
                if (deleted && myHash == extline.GetHashCode() && myLine != null)
                {
                    Log.LogWarning("Active WebMeetingBridge was deleted");
                    myLine.Destroy();
                    return false;
                }
                // The external line is matched to this bridge by the hash code stored when the
                // bridge was built.
                if (extline.GetHashCode() == myHash)
                {

                    // These are the same conditions GetWebMeetingBridge uses to choose the line.
                    // Failing any one of them, such as WEBRTC_ACTIVE_BRIDGE no longer being "1",
                    // ends the bridge.
                    if ((extline is not ExternalLine extline2 || extline2.Gateway is null || extline2.Gateway.Type != GatewayType.WebMeetingBridge || extline2.Gateway.Name != "WebMeeting bridge" || extline2.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") != "1"))
                    {
                        Log.LogWarning("Destroying active WebMeeting bridge DN.{HashValue}.{User} . External Line previously used is not a WebMeeting bridge anymore.", myHash, myUser);
                        myLine?.Destroy();
                        return false;
                    }
                    // The line was registered with the stored number and credentials, so any
                    // change means it has to be rebuilt.
                    if (extline2.Number != myUser || extline2.AuthID != myAuthID || extline2.AuthPassword != myAuthPassword)
                    {
                        Log.LogWarning("Destroying active WebMeeting bridge DN.{HashValue}.{User} . Credentials has been changed", myHash, myUser);
                        myLine?.Destroy();
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Destroys the line if it exists. The bridge is released later, through the Destroyed
            /// callback.
            /// </summary>
            internal void Destroy() => myLine?.Destroy();


            /// <summary>
            /// Only sessions that are still present are ended, so calling this twice or with an
            /// unknown ID does nothing.
            /// </summary>
            public void EndSession(string sessionId)
            {
                if (sessions.TryRemove(sessionId, out var session))
                {
                    Log.LogInformation("{SessionId} - closing WebRTC bridge session", sessionId);
                    session.EndSession();
                    Log.LogInformation("{SessionId} - WebRTC bridge session has been closed", sessionId);
                }
            }

            public void InitLocalityForDestination(Action<bool,string > action, string destination) => action.Invoke(true,"127.0.0.1");
        }
        /// <summary>
        /// Reacts to an external line being changed or deleted. It builds a bridge when none exists
        /// and this line qualifies, or re-checks the existing bridge and looks it up again when
        /// that check fails. A line with a null gateway throws and ends in the catch warning.
        /// </summary>
        internal void ExternalLineUpdated(ExternalLine extLine, bool deleted)
        {
            try
            {
                if (webMeetingBridge == null && extLine.Gateway.Type == GatewayType.WebMeetingBridge && extLine.Gateway.Name == "WebMeeting bridge" && extLine.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1")
                {
                    if (GetWebMeetingBridge() != null)
                        Log.LogInformation("WebMeeting bridge is started");
                    else
                        Log.LogWarning("WebMeeting bridge is not started.");
                }
                else if (webMeetingBridge != null && !webMeetingBridge.Verify(extLine, deleted))
                {
                    if (GetWebMeetingBridge() != null)
                        Log.LogInformation("WebMeeting bridge is started");
                    else
                        Log.LogWarning("WebMeeting bridge is not started.");
                }
            }
            catch
            {
                Log.LogWarning("Filed to verify External line connection");
            }
        }

        /// <summary>
        /// Returns the current bridge and builds it first if needed, but only while the gateway is
        /// started. Any exception gives null.
        /// </summary>
        internal WebMeetingBridgeLineHandler GetWebMeetingBridge()
        {
            try
            {
                lock (this)
                {
                    // Only a missing bridge triggers the search. A built bridge is returned as is
                    // until ResetBridge clears it.
                    if (webMeetingBridge == null)
                    {
                        Instance();
                        // Instance may run Update, which can change _initialized, so the flag is
                        // read only after that call.
                        if (Instance() != null && _initialized)
                        {
                            var phoneExt = PhoneSystem.Root.GetExternalLines();
                            // The disposer releases the filtered snapshot of external lines when
                            // the scope ends.
                            using var extsnap = phoneExt.GetDisposer(x => x.Gateway.Type == GatewayType.WebMeetingBridge && x.Gateway.Name == "WebMeeting bridge" && x.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1");
                            // Exactly one qualifying line is required. For example, two active
                            // bridge lines give Length 2, no bridge is built, and null is
                            // returned.
                            if (extsnap.Length == 1)
                            {
                                var extension = extsnap.First();
                                webMeetingBridge = new WebMeetingBridgeLineHandler(extension.GetHashCode(), extension.Number, extension.AuthID, extension.AuthPassword);
                            }
                            else
                                Log.LogTrace("WebMeeting bridge is not found.");
                        }
                    }
                }
                return webMeetingBridge;
            }
            catch { return null; }
        }

    }
}
