/*
 * Tracks the WebRTC calls of one client session and keeps a per-session snapshot of their state,
 * sending deltas of it to the browser. MakeCall and ChangeSDPState take client requests: they
 * start calls on the abstract Phone line or pass offers, answers and confirmations to existing
 * calls, and every state change goes through Notify(WebRTCCall), which merges it into fullState
 * and forwards only what changed. Ended removes a finished call, and SinkCalls puts a closing
 * session into sink mode so it refuses new calls and terminates the rest. Two static sets,
 * ownerSink and CallSink, keep closing sessions and abandoned endpoints referenced until their
 * calls finish. Whether the client is on a local subnet is decided once from its address, and each
 * new call may override this from the single ICE candidate address in its SDP.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;
using TalleTra;

namespace MyPhoneServer.Common.WebRTC
{
    /// <summary>
    /// Base for per-session call owners. Subclasses supply the Phone line, EndSession and the
    /// caller name and ID adjustments. The instance itself is the lock guarding the calls map,
    /// fullState and SinkMe checks, and notifications are sent while it is held.
    /// </summary>
    internal abstract class CallOwner : ICallOwner
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.CallOwner");
        /// <summary>
        /// Static set of owners in sink mode that still have live calls, shared by all sessions and
        /// locked on itself. SinkCalls adds an owner and Ended removes it once its calls map is
        /// empty, so the owner stays referenced until its last call ends.
        /// </summary>
        private static readonly HashSet<ICallOwner> ownerSink = new HashSet<ICallOwner>();

        /// <summary>
        /// Listener for an endpoint that no longer has an owner. It keeps the endpoint in CallSink
        /// until the endpoint reports it has ended, then disposes it. Every other callback is a
        /// no-op.
        /// </summary>
        private class TerminateHandler : IWebRTCEndpointHandler
        {
            readonly WebRTCEndPoint call_;
            /// <summary>
            /// Disposes and unsinks the endpoint under the CallSink lock, so it cannot overlap with
            /// the constructor adding it. It returns true even when no endpoint was attached, and
            /// false only when disposal or removal throws.
            /// </summary>
            public bool ended()
            {
                try
                {
                    lock (CallSink)
                    {
                        call_?.Dispose();
                        if (call_ != null)
                            CallSink.Remove(call_);
                        // Keeps the endpoint object reachable until it has been disposed and
                        // removed, even though call_ is not read after this point.
                        GC.KeepAlive(call_);
                        Log.LogInformation("{Id} was ended. {Count} calls(s) left in sink", call_?.DialogSetID, CallSink.Count);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return false;
                }
            }
            /// <summary>
            /// The remaining callbacks take no action. The boolean ones return false, and getAnswer
            /// and getOffer return an empty string, so this handler never supplies SDP or accepts a
            /// state change.
            /// </summary>
            public bool established()
            {
                return false;
            }
            public string getAnswer(string offer)
            {
                return "";
            }
            public string getOffer()
            {
                return "";
            }
            public bool held()
            {
                return false;
            }
            public bool hold()
            {
                return false;
            }
            public void message_arrived(string text)
            {
            }
            public void message_delivered(string text)
            {
            }
            public void message_failed(string text, int code)
            {
            }
            public void PartyUpdated(string displayName, string callerId)
            {
            }
            public bool RequestAsyncAnswer(int transactionID, string sdp)
            {
                return false;
            }
            public bool RequestAsyncOffer(int transactionID)
            {
                return false;
            }
            public bool RequestFailed()
            {
                return false;
            }
            public bool setAnswer(string answer)
            {
                return false;
            }
            public void SipChatAllowed(bool allowed)
            {
            }
            public void SIPDialogSetUpdated(string sip_dialog_set_id)
            {
            }

            /// <summary>
            /// Does nothing for a null endpoint. The Listener switch, the field assignment and the
            /// insertion into CallSink all happen under the CallSink lock, so an ended() raised on
            /// another thread waits until call_ is set and the endpoint is in the set. Exceptions
            /// are logged and the handler is simply not kept.
            /// </summary>
            public TerminateHandler(WebRTCEndPoint call)
            {
                if (call != null)
                {
                    lock (CallSink)
                    {
                        try
                        {
                            call.Listener = this;
                            call_ = call;
                            CallSink.Add(call_);
                            Log.LogInformation("{Id} was ended. {Count} calls(s) left in sink", call_?.DialogSetID, CallSink.Count);
                        }
                        catch (Exception e)
                        {
                            Log.LogError("Enexpected exception in TerminateHandler.TerminateHanlder()");
                            Log.LogException(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null value means the endpoint is not registered. MakeCall then refuses every call.
        /// </summary>
        internal abstract WebRTCLine Phone { get; }
        public abstract void EndSession();
        public abstract string AdjustCallerDisplayName(string requestedDisplayName);
        public abstract string AdjustCallerID(string requestedCallerID);

        /// <summary>
        /// Writes only a trace line, so an owner's collection can be seen in the log after its
        /// session ends.
        /// </summary>
        ~CallOwner()
        {
            Log.LogTrace("WebRTC: {SessionID4Log} has been finalized", SessionID4Log);
        }

        /// <summary>
        /// Once true, MakeCall refuses new calls, and Ended stops sending Deleted notifications and
        /// instead removes the owner from ownerSink when its last call ends.
        /// </summary>
        public bool SinkMe { get; set; }

        /// <summary>
        /// Building the handler is all that is needed. It becomes the endpoint's listener and puts
        /// the endpoint in CallSink, so the endpoint stays referenced without the caller keeping
        /// the result.
        /// </summary>
        public static void SinkCall(WebRTCEndPoint terminatedCall)
        {
            new TerminateHandler(terminatedCall);
        }

        /// <summary>
        /// Takes this lock, then the ownerSink lock. Ended takes ownerSink without holding this, so
        /// the two cannot deadlock. SinkMe is set even when there are no calls, but the owner joins
        /// ownerSink only if calls remain.
        /// </summary>
        public void SinkCalls()
        {
            lock (this)
            {
                SinkMe = true;
                lock (ownerSink)
                {
                    if (!calls.IsEmpty)
                    {
                        ownerSink.Add(this);
                        Log.LogWarning("WebRTC: {SessionId} has {Value} call(s). Switch to sink mode. {Count} session(s) are in sink mode", SessionID4Log, calls.Count, ownerSink.Count);
                        // Walks a snapshot of the endpoints, so calls removed by Ended while
                        // terminating do not change which calls are visited.
                        foreach (var call in calls.Values.ToArray())
                            call.terminate();
                    }
                }
            }
        }

        public String SessionID { get; private set; }
        public String SessionID4Log { get; private set; }
        public string DNNumber { get; private set; }
        protected MakeCallDestination CallDestination { get; set; }
        /// <summary>
        /// Set once by the constructor from the connection address. AlterCallLocality may override
        /// it for a single call without changing it.
        /// </summary>
        public bool IsWebRtcLocal { get; private set; }
        public string ClientIP { get; private set; }

        /// <summary>
        /// Returns true only for an IPv4 address that matches an entry of the comma- or
        /// semicolon-separated LOCALSUBNETS parameter. An entry is either a single address or an
        /// address with a prefix length. IPv6 clients and unparsable client addresses always count
        /// as external. A bad entry is logged and skipped without affecting the others.
        /// </summary>
        private static bool IsIPLocal(string str_address)
        {
            try
            {
                var localSubNets = PhoneSystem.Root.GetParameterValue("LOCALSUBNETS")
                                              .Split(',', ';', StringSplitOptions.RemoveEmptyEntries)
                                              .Select(x => x.Trim())
                                              .Where(x => !string.IsNullOrEmpty(x));

                var ip = IPAddress.Parse(str_address);

                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    var ipBytes = ip.GetAddressBytes();

                    foreach (var mask in localSubNets)
                    {
                        try
                        {
                            var parts = mask.Split('/', StringSplitOptions.RemoveEmptyEntries);

                            switch (parts.Length)
                            {
                                case 1:
                                    // If there is no "/" no need to check more.
                                    var originalInput = IPAddress.Parse(parts[0]).GetAddressBytes();

                                    if (originalInput[0] == ipBytes[0] &&
                                        originalInput[1] == ipBytes[1] &&
                                        originalInput[2] == ipBytes[2] &&
                                        originalInput[3] == ipBytes[3])
                                    {
                                        return true;
                                    }

                                    break;

                                case 2:
                                    // Builds the prefix mask in a 64-bit value, so a prefix of 32
                                    // shifts every bit out. Worked example for /24: 0xffffffff >>
                                    // 24 = 0xff, and XOR with 0xffffffff gives 0xffffff00. For /0
                                    // the mask is 0, so every address matches, and for /32 it is
                                    // 0xffffffff, so only an exact match counts.
                                    long maskBits = 0xffffffff;
                                    maskBits >>= int.Parse(parts[1]);
                                    maskBits ^= 0xffffffff;

                                    var originalInput2 = IPAddress.Parse(parts[0]).GetAddressBytes();
                                    // Converting to network order makes GetAddressBytes return the
                                    // mask octets in address order, for example 255,255,255,0 for
                                    // /24.
                                    var calcMask = new IPAddress((uint)IPAddress.HostToNetworkOrder((int)maskBits)).GetAddressBytes();

                                    if ((originalInput2[0] & calcMask[0]) == (ipBytes[0] & calcMask[0]) &&
                                        (originalInput2[1] & calcMask[1]) == (ipBytes[1] & calcMask[1]) &&
                                        (originalInput2[2] & calcMask[2]) == (ipBytes[2] & calcMask[2]) &&
                                        (originalInput2[3] & calcMask[3]) == (ipBytes[3] & calcMask[3]))
                                    {
                                        return true;
                                    }

                                    break;

                                // More than one slash makes the entry invalid. It is only logged
                                // at debug level and skipped.
                                default:
                                    Log.LogDebug("Invalid local subnet entry {Value}", mask);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogDebug("Failed to parse local subnet entry {Value} - {Message}", mask, e.Message);
                        }
                    }
                }
                else
                {
                    Log.LogDebug("WebRTC: IPV6 client connection");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Cannot determine locality of the client IP {Value} - {Message}", str_address, e.Message);
            }

            return false;
        }

        /// <summary>
        /// The full picture of this session's calls. It is sent whole when the owner is created,
        /// and Notify(WebRTCCall) keeps it in step with every delta, keeping at most one item per
        /// call Id. It is changed only under this lock.
        /// </summary>
        protected MyWebRTCEndpoint fullState = new MyWebRTCEndpoint { Action = ActionType.FullUpdate, isWebRTCEnpointRegistered = false, DeviceContact = "" };

        /// <summary>
        /// Live endpoints keyed by the id of the MyPhoneWebRTCCall that handles them. MakeCall adds
        /// entries, Ended removes them, and the count is what MaxAllowedCalls limits.
        /// </summary>
        protected readonly ConcurrentDictionary<int, WebRTCEndPoint> calls = new ConcurrentDictionary<int, WebRTCEndPoint>();
        /// <summary>
        /// SessionID must be set before the final Notify, because that call finds the client by
        /// SessionID. It sends the initial snapshot, which has no items, is marked unregistered and
        /// has an empty device contact.
        /// </summary>
        internal CallOwner(string dn, string session, string clientAddress, MakeCallDestination callDestinations)
        {
            CallDestination = callDestinations;
            ClientIP = clientAddress;
            IsWebRtcLocal = IsIPLocal(clientAddress);
            DNNumber = dn;
            SessionID4Log = session.Truncate4Log();
            SessionID = session;
            Notify(fullState);
        }

        private bool AlterCallLocality(string sdp, out bool alterLocality, out string alterIP)
        {
            if (CallDestination.AltersLocalityOnMakeCall && sdp != null)
            {
                // Using a set means several candidates with the same address count as one address.
                var candidates = new HashSet<string>(
                    sdp.Split('\r', '\n', StringSplitOptions.RemoveEmptyEntries)
                        .Where(x => x.StartsWith("a=candidate:", StringComparison.Ordinal))
                        .Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        .Where(x => x.Length >= 5)
                        .Select(x => x[4]));
                if (candidates.Count == 1)
                {
                    if (ClientIP != (alterIP = candidates.First()))
                    {
                        alterLocality = IsIPLocal(alterIP);
                        return true;
                    }
                }
                else if (candidates.Count != 1)
                {
                    Log.LogInformation("Multiple candidates addresses are specified in SDP. Use default location of client");
                }
            }

            alterLocality = IsWebRtcLocal;
            alterIP = ClientIP;
            return false;
        }

        /// <summary>
        /// Checks run in this order: registered line, call limit, then sink mode under the lock. A
        /// successful call is stored in calls and pushed to the client as a FullUpdate item. The
        /// call Id is returned in the response, and CallId 0 means failure.
        /// </summary>
        public IExtensible MakeCall(string destination, string sdp, int? transactionId, string CallerDisplayName, string CallerID, ActiveConnection subject_connection)
        {
            if (Phone == null)
                return new ResponseWebRTCChangeSDPState { Success = false, Message = "Endpoint is not registered", CallId = 0 };
            // MaxAllowedCalls is int.MaxValue when the session sets no WRTC_MAX_CALLS, so there is
            // no limit by default.
            lock (this)
            {
                if (calls.Count >= CallDestination.MaxAllowedCalls)
                    return new ResponseWebRTCChangeSDPState { Success = false, Message = $"Only {CallDestination.MaxAllowedCalls} simultaneous call(s) allowed" };

                // Checked under the same lock SinkCalls holds while setting SinkMe and terminating
                // calls, so no call can start once sinking has begun.
                if (SinkMe)
                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Failed to call " + destination + ". Session is terminated", CallId = 0 };

                // The new call object is the endpoint's handler. Its id becomes the key in calls
                // and the Id the client sees.
                var call = new MyPhoneWebRTCCall(this);

                if (AlterCallLocality(sdp, out bool alteredLocality, out var newIP))
                    Log.LogInformation(
                        "Locality of client {ValueOne}:{DataOne} has been changed according to SDP - {ValueTwo}:{DataTwo}",
                        IsWebRtcLocal ? "Local" : "External",
                        ClientIP,
                        alteredLocality ? "Local" : "External",
                        newIP);

                Log.LogInformation("Making call from {Value}:{Data}", alteredLocality ? "Local" : "External", newIP);

                // Destination, display name and caller ID pass through the overridable adjusters.
                // The pickup details are read from the subject connection and are null when there
                // is none.
                call.TheCall = Phone.MakeCall((IWebRTCEndpointHandler)call, sdp,
                                              AdjustDestination(destination),
                                              AdjustCallerDisplayName(CallerDisplayName),
                                              AdjustCallerID(CallerID),
                                              SessionID,
                                              alteredLocality,
                                              newIP,
                                              subject_connection?["public_push_pickupinfo"],
                                              subject_connection?["public_push_callerid"],
                                              subject_connection?["public_push_callername"]);

                if (call.TheCall != null)
                {
                    // Registered before the notification, so a client reply that uses the new Id
                    // can already find the call.
                    calls[call.id] = call.TheCall;
                    Notify(new WebRTCCall
                    {
                        Action = ActionType.FullUpdate,
                        Id = call.id,
                        other_party_displayname = subject_connection?["public_push_callername"] ?? "",
                        other_party_number = destination ?? subject_connection?["public_push_callerid"],
                        SIPDialogID = call.TheCall?.DialogSetID,
                        sdp = sdp,
                        sdpType = (sdp == null) ? WebRTCEndpointSDPState.WRTCRequestForOffer : WebRTCEndpointSDPState.WRTCOffer,
                        transactionId = (sdp == null) ? 0 : transactionId
                    });
                    return new ResponseWebRTCChangeSDPState { Success = true, Message = $"Call to {destination} has been initialized", CallId = call.id };
                }
                else
                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Failed to call " + destination, CallId = 0 };
            }

        }

        /// <summary>
        /// Call id 0 with an Offer or RequestForOffer starts a new call through MakeCall. Any other
        /// state with id 0 goes through the normal lookup. For a known call, the requested state
        /// selects the action, and each success is mirrored to the client through Notify.
        /// </summary>
        public IExtensible ChangeSDPState(int callid, WebRTCEndpointSDPState? newstate, int? transactionId, string sdp, string destination, string CN, string CID, ActiveConnection pickup)
        {
            if (callid == 0)
            {
                if (newstate == WebRTCEndpointSDPState.WRTCOffer || newstate == WebRTCEndpointSDPState.WRTCRequestForOffer)
                {
                    Log.LogInformation("WebRTC: initialize new call to {Value} on {Number}@{SessionId}", destination, DNNumber, SessionID4Log);
                    return MakeCall(destination, sdp, transactionId, CN, CID, pickup);
                }
            }
            lock (this)
            {
                if (calls.TryGetValue(callid, out var call))
                {
                    if (newstate != null)
                        switch (newstate)
                        {
                            // The Terminate state is pushed before the endpoint is terminated.
                            // Removal and the Deleted item follow later, when Ended runs.
                            case WebRTCEndpointSDPState.WRTCTerminate:
                                Log.LogInformation("WebRTC: terminating call={Value} on endpoint {Number}@{SessionId}", callid, DNNumber, SessionID4Log);
                                Notify(new WebRTCCall { Action = ActionType.Updated, Id = callid, SIPDialogID = call.DialogSetID, sdp = "", sdpType = WebRTCEndpointSDPState.WRTCTerminate, transactionId = 0 });
                                call.terminate();
                                return new ResponseWebRTCChangeSDPState { Success = true, Message = "call is dropped", CallId = callid };

                            case WebRTCEndpointSDPState.WRTCAnswer:
                                Log.LogInformation("WebRTC: answer received for call={Value} transactionid={Id} on endpoint {Number}@{SessionId}", callid, transactionId ?? 0, DNNumber, SessionID4Log);
                                // The false flag marks the SDP as an answer, and the offer case
                                // passes true. The Confirmed item sent on success carries no
                                // transactionId, so Notify leaves the stored one unchanged.
                                if (transactionId != null && sdp != null && call.provideSDP(transactionId.Value, false, sdp))
                                {
                                    Notify(new WebRTCCall { Action = ActionType.Updated, Id = callid, SIPDialogID = call?.DialogSetID, sdp = "", sdpType = WebRTCEndpointSDPState.WRTCConfirmed });
                                    return new ResponseWebRTCChangeSDPState { Success = true, Message = "Answer accepted", CallId = callid };
                                }
                                else if (transactionId == null || sdp == null)
                                    return new ResponseWebRTCChangeSDPState { Success = false, Message = transactionId != null ? "No sdp specified" : "Expected transactionId", CallId = callid };
                                else
                                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Answer is not accepted", CallId = callid };

                            case WebRTCEndpointSDPState.WRTCOffer:
                                Log.LogInformation("WebRTC: offer received for call={Value} transactionid={Id} on endpoint {Number}@{SessionId}", callid, transactionId ?? 0, DNNumber, SessionID4Log);
                                if (transactionId != null && sdp != null && call.provideSDP(transactionId.Value, true, sdp))
                                {
                                    // The accepted offer is echoed with its transaction id as
                                    // ProcessingOffer, so the stored item shows a remote offer
                                    // waiting for its answer.
                                    Notify(new WebRTCCall { Action = ActionType.Updated, Id = callid, sdp = sdp, SIPDialogID = call?.DialogSetID, sdpType = WebRTCEndpointSDPState.WRTCProcessingOffer, transactionId = transactionId });

                                    return new ResponseWebRTCChangeSDPState { Success = true, Message = "Offer accepted", CallId = callid };
                                }
                                else if (transactionId == null)
                                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Expects transactionId", CallId = callid };
                                else
                                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Offer is not accepted", CallId = callid };

                            case WebRTCEndpointSDPState.WRTCConfirm:
                                Log.LogInformation("WebRTC: confirmation received for call={Value} transactionid={Id} on endpoint {Number}@{SessionId}", callid, transactionId ?? 0, DNNumber, SessionID4Log);
                                // Nothing is sent to the endpoint. The Confirmed item with
                                // transaction id 0 changes state only when Notify finds the stored
                                // sdpType is WRTCAnswerProvided, and otherwise it is dropped.
                                Notify(new WebRTCCall { Action = ActionType.Updated, Id = callid, sdp = "", SIPDialogID = call?.DialogSetID, sdpType = WebRTCEndpointSDPState.WRTCConfirmed, transactionId = 0 });
                                return new ResponseWebRTCChangeSDPState { Success = true, Message = "Confirmation accepted" };

                            case WebRTCEndpointSDPState.WRTCRequestForOffer:
                                return new ResponseWebRTCChangeSDPState { Success = false, Message = "Request for offer is not supported", CallId = callid };
                        }
                    // Reached when newstate is null or a state with no case above.
                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Unexpected or not implemented" };
                }
                else
                    return new ResponseWebRTCChangeSDPState { Success = false, Message = "Call is not found" };
            }
        }

        /// <summary>
        /// Removes the call under the lock. A second report for the same call finds nothing and
        /// sends nothing. A Deleted item goes to the client only outside sink mode. In sink mode,
        /// the owner leaves ownerSink once no calls remain.
        /// </summary>
        public void Ended(MyPhoneWebRTCCall call)
        {
            if (call != null)
            {
                WebRTCEndPoint call2Remove = null;
                lock (this)
                    calls.TryRemove(call.id, out call2Remove);

                if (call2Remove != null)
                {
                    if (!SinkMe)
                        Notify(new WebRTCCall
                        {
                            Action = ActionType.Deleted,
                            Id = call.id,
                        });
                    else
                        Log.LogWarning("WebRTC: {SessionId} - Call has been terminated in sink mode. {Count} call(s) remaining in session", SessionID4Log, calls.Count);
                }

                if (SinkMe)
                    lock (ownerSink)
                        if (calls.IsEmpty)
                        {
                            ownerSink.Remove(this);
                            Log.LogWarning("WebRTC: {SessionId} has been cleaned up. Remove from sink. {Count} session are still in sink mode", SessionID4Log, ownerSink.Count);
                        }

                // Keeps the removed endpoint reachable until the notification and the sink cleanup
                // are done.
                GC.KeepAlive(call2Remove);
            }
        }

        /// <summary>
        /// Merges one call's change into fullState and sends the delta as an Updated envelope.
        /// FullUpdate replaces any item with the same Id. Deleted removes the stored item and
        /// forwards it marked Deleted. Updated copies each non-null field that differs and nulls
        /// out fields that match, so the delta carries only changes. If nothing changed, nothing is
        /// sent.
        /// </summary>
        public void Notify(WebRTCCall notifyCall)
        {
            Log.LogDebug("WebRTC: reported new state {Data}", notifyCall);
            lock (this)
            {
                var msg = new MyWebRTCEndpoint { Action = ActionType.Updated };
                switch (notifyCall.Action)
                {
                    case ActionType.FullUpdate:
                        var item = fullState.Items.FirstOrDefault(x => x.Id == notifyCall.Id);
                        if (item != null)
                        {
                            fullState.Items.Remove(item);
                        }
                        fullState.Items.Add(notifyCall);
                        msg.Items.Add(notifyCall);

                        break;

                    case ActionType.Deleted:
                        var itemDelete = fullState.Items.FirstOrDefault(x => x.Id == notifyCall.Id);
                        if (itemDelete != null)
                        {
                            fullState.Items.Remove(itemDelete);
                            itemDelete.Action = ActionType.Deleted;
                            // The stored item, not the incoming one, is forwarded, so the client
                            // receives the call's last known fields with the Deleted action.
                            msg.Items.Add(itemDelete);
                        }
                        else
                            Log.LogWarning("WebRTC: call {Value} is not registered when removed", notifyCall.Id);
                        break;

                    case ActionType.Updated:
                        var itemUpdated = fullState.Items.FirstOrDefault(x => x.Id == notifyCall.Id);
                        if (itemUpdated != null)
                        {
                            bool changed = false;

                            // discard confirmation for remote offer if no answer has been provided
                            if (notifyCall.sdpType == WebRTCEndpointSDPState.WRTCConfirmed &&
                                notifyCall.transactionId == 0 &&
                                itemUpdated.sdpType != WebRTCEndpointSDPState.WRTCAnswerProvided)
                            {
                                Log.LogWarning("WebRTC: confirmation from client did not update call state. Incompatible sdp negotiation state {State}.{Id}",
                                    itemUpdated.sdpType,
                                    itemUpdated.transactionId);
                                return;
                            }

                            // the rest of updates
                            if (notifyCall.other_party_number != null)
                                if (itemUpdated.other_party_number != notifyCall.other_party_number)
                                {
                                    itemUpdated.other_party_number = notifyCall.other_party_number;
                                    changed = true;
                                }
                                else
                                    notifyCall.other_party_number = null;

                            if (notifyCall.other_party_displayname != null)
                                if (itemUpdated.other_party_displayname != notifyCall.other_party_displayname)
                                {
                                    itemUpdated.other_party_displayname = notifyCall.other_party_displayname;
                                    changed = true;
                                }
                                else
                                    notifyCall.other_party_displayname = null;

                            // The delta always carries an sdpType, unlike the other fields, which
                            // are nulled when unchanged. When the caller gives none, the stored
                            // value is used.
                            if (notifyCall.sdpType != null)
                            {
                                if (itemUpdated.sdpType != notifyCall.sdpType)
                                {
                                    itemUpdated.sdpType = notifyCall.sdpType;
                                    changed = true;
                                }
                            }
                            else
                                notifyCall.sdpType = itemUpdated.sdpType;   // set to older state to ensure same as ChangeSDPState

                            // Example: if the stored transactionId is 5, an incoming 5 becomes
                            // null in the delta, while an incoming 7 replaces the stored value and
                            // is sent.
                            if (notifyCall.transactionId != null)
                                if (notifyCall.transactionId != itemUpdated.transactionId)
                                {
                                    itemUpdated.transactionId = notifyCall.transactionId;
                                    changed = true;
                                }
                                else
                                    notifyCall.transactionId = null;

                            if (notifyCall.sdp != null)
                                if (notifyCall.sdp != itemUpdated.sdp)
                                {
                                    itemUpdated.sdp = notifyCall.sdp;
                                    changed = true;
                                }
                                else
                                    notifyCall.sdp = null;

                            if (notifyCall.SIPDialogID != null)
                                if (notifyCall.SIPDialogID != itemUpdated.SIPDialogID)
                                {
                                    itemUpdated.SIPDialogID = notifyCall.SIPDialogID;
                                    changed = true;
                                }
                                else
                                    notifyCall.SIPDialogID = null;

                            if (notifyCall.holdState != null)
                                if (notifyCall.holdState != itemUpdated.holdState)
                                {
                                    itemUpdated.holdState = notifyCall.holdState;
                                    changed = true;
                                }
                                else
                                    notifyCall.holdState = null;

                            if (changed)
                            {

                                msg.Items.Add(notifyCall);
                                break;
                            }
                            else
                            {
                                Log.LogWarning("WebRTC: call {Value} is not updated by new reported state", notifyCall.Id);
                                return;
                            }
                        }
                        else
                        {
                            // The call Id is unknown here. The switch still breaks, so an Updated
                            // envelope with no items is sent.
                            Log.LogWarning("WebRTC: call {Value} is not registered when updated", notifyCall.Id);
                            break;
                        }
                    default:
                        Log.LogWarning("WebRTC: unexpected action on call {Value}", notifyCall.Id);
                        return;
                }
                // Sent while this lock is still held, so deltas reach the client in the same order
                // as the changes to fullState.
                Notify(msg);

            }
        }

        /// <summary>
        /// Looks the client up by SessionID on every send. A missing client or any exception is
        /// only logged, so callers never see a delivery failure.
        /// </summary>
        public void Notify(MyWebRTCEndpoint msg)
        {
            try
            {
                var client = ClientManager.GetClient(SessionID);
                if (client != null)
                {
                    // Joining the items is done only when debug logging is enabled, so the string
                    // is not built otherwise.
                    if (Log.IsEnabled(LogLevel.Debug))
                    {
                        var items = string.Join("\n", msg.Items);
                        Log.LogDebug("WebRTC: Update notification to {UserId}@{SessionId} - WebRTCEndpoint {Action}.(registered={IsRegistered} [{Device}])\n{Data}",
                            client.UserID, SessionID4Log, msg.Action, msg.isWebRTCEnpointRegistered, msg.DeviceContact, items);
                    }

                    ClientManager.NotifyClient(client, msg);
                }
                else
                    Log.LogWarning("WebRTC: Client for session {SessionId} is not found", SessionID4Log);
            }
            catch
            {
                Log.LogWarning("WebRTC: failed to send notification");
            }
        }

        /// <summary>
        /// Uses the default destination when forcing is on or the request is empty. Example: with
        /// forcing off, "" gives DefaultDestination and "101" stays "101". With forcing on, both
        /// give DefaultDestination.
        /// </summary>
        public virtual string AdjustDestination(string requestedDestination)
        {
            if (CallDestination.ForceDefaultDestination || string.IsNullOrEmpty(requestedDestination))
                return CallDestination.DefaultDestination;
            else
                return requestedDestination;
        }

        /// <summary>
        /// Static set of endpoints abandoned through SinkCall. It holds them until their
        /// TerminateHandler sees them end, and is locked on itself.
        /// </summary>
        private static readonly HashSet<WebRTCEndPoint> CallSink = new HashSet<WebRTCEndPoint>();

        /// <summary>
        /// Reads each setting from the client's session on every access, so a later change to the
        /// session applies to the next call. When there is no session, each property falls back to
        /// its default.
        /// </summary>
        internal class MakeCallDestination
        {
            private readonly IClient _client;

            public MakeCallDestination(IClient client)
            {
                _client = client;
            }

            /// <summary>
            /// Forcing is on unless WRTC_ALLOW_ANY_DESTINATION holds a boxed true. A missing or
            /// non-boolean value keeps forcing on.
            /// </summary>
            public bool ForceDefaultDestination => !((_client.Session?["WRTC_ALLOW_ANY_DESTINATION"] as bool?) ?? false);
            /// <summary>
            /// Falls back to the session's DN when no default destination is set.
            /// </summary>
            public string DefaultDestination => (_client.Session?["WRTC_DEFAULT_DESTINATION"] as string) ?? (_client.Session?["DN"] as string);
            /// <summary>
            /// An absent value means int.MaxValue. A present value is unboxed directly to int.
            /// </summary>
            public int MaxAllowedCalls => (int)(_client.Session?["WRTC_MAX_CALLS"] ?? int.MaxValue);
            public bool ForceSessionIDAsCallerID => (_client.Session?["WRTC_FORCE_SESSIONID_AS_CALLERID"] as bool?) ?? false;
            public string DefaultDisplayName => (_client.Session?["WRTC_DEFAULT_DISPLAY_NAME"]) as string;
            public string DisplayNamePrefix => (_client.Session?["WRTC_DISPLAYNAME_PREFIX"]) as string;
            /// <summary>
            /// Only WmBridge clients let the SDP candidate address override the session's locality.
            /// </summary>
            public bool AltersLocalityOnMakeCall => _client.Session?.ClientType == ClientTypes.WmBridge;
        }
    }
}
