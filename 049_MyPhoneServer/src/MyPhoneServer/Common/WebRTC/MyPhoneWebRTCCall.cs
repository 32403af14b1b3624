/*
 * Adapts one WebRTC call endpoint to the client. Each endpoint callback (answer ready, hold, held,
 * established, party change, dialog-set change, SDP requests) becomes a WebRTCCall update sent
 * through the owner's Notify and tagged with this wrapper's numeric id. That id is how the client
 * and the owner identify the call, and the owner's call table maps it back to the endpoint. When
 * the endpoint ends, the owner is told first through Ended, and then the wrapped endpoint is
 * disposed and dropped. Most notify callbacks catch send failures, log them and return false
 * instead of throwing.
 */
#nullable enable
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using TalleTra;
using static TalleTra.WebRTCEndPoint;

namespace MyPhoneServer.Common.WebRTC
{
    internal class MyPhoneWebRTCCall : IWebRTCEndpointHandler
    {
        private static readonly ILogger Log = InjectionVariables
            .LoggerFactory
            .CreateLogger("MyPhone.MyPhoneWebRTCCall");

        /// <summary>
        /// Unique number for this call, taken from the shared counter; it is the Id in every
        /// notification and the key the owner stores the endpoint under.
        /// </summary>
        internal int id;
        private WebRTCEndPoint? theCall;
        private readonly ICallOwner _owner;
        /// <summary>
        /// Shared by all instances and changed only through Interlocked.Increment, so concurrent
        /// constructions still get distinct ids: the first call gets 1, the next 2, and so on.
        /// </summary>
        static int callid;

        /// <summary>
        /// Creates a wrapper with no endpoint yet; the endpoint can be attached later through
        /// TheCall.
        /// </summary>
        internal MyPhoneWebRTCCall(ICallOwner owner)
        {
            id = Interlocked.Increment(ref callid);
            _owner = owner;
        }

        internal WebRTCEndPoint? TheCall
        {
            get => theCall;
            // Assignment only takes effect when no endpoint is held or when clearing. With A
            // attached, setting B is silently ignored, while setting null and then B succeeds.
            set
            {
                if (theCall == null || value == null)
                {
                    theCall = value;
                }
            }
        }

        /// <summary>
        /// Attaches the endpoint and makes this object its listener, so the endpoint's callbacks
        /// arrive here from the start.
        /// </summary>
        internal MyPhoneWebRTCCall(MyPhoneWebRTCLineHandler owner, WebRTCEndPoint call)
        {
            id = Interlocked.Increment(ref callid);
            theCall = call;
            _owner = owner;
            call.Listener = this;
        }

        /// <summary>
        /// The SDP exchange with the client runs through the asynchronous request callbacks below;
        /// these synchronous variants only log and return an empty string.
        /// </summary>
        public string getOffer()
        {
            Log.LogInformation("WebRTC: unexpected? getOffer()");
            return "";
        }
        public string getAnswer(string offer)
        {
            Log.LogInformation("WebRTC: unexpected? getAnswer(string offer) with offer={Value}", offer);
            return "";
        }
        /// <summary>
        /// Sends the answer SDP to the client with the current dialog-set id; returns true once
        /// Notify completes and false if it throws.
        /// </summary>
        public bool setAnswer(string answer)
        {
            try
            {
                _owner.Notify(new WebRTCCall
                {
                    Action = ActionType.Updated,
                    Id = id,
                    SIPDialogID = theCall?.DialogSetID,
                    sdp = answer,
                    sdpType = WebRTCEndpointSDPState.WRTCAnswerProvided
                });
                return true;
            }
            catch
            {
                Log.LogWarning("WebRTC: failed to send answer for callid={Value}", id);
            }
            return false;
        }
        /// <summary>
        /// hold, held and established report the hold state as HOLD, HELD and NOHOLD respectively;
        /// only the state is sent, without SDP or dialog id.
        /// </summary>
        public bool hold()
        {
            try
            {
                _owner.Notify(new WebRTCCall
                {
                    Action = ActionType.Updated,
                    Id = id,
                    holdState = WebRTCHoldState.WebRTCHoldState_HOLD
                });
                return true;
            }
            catch
            {
                Log.LogWarning("WebRTC: failed to report hold state callid={Value}", id);
            }
            return false;
        }
        public bool held()
        {
            try
            {
                _owner.Notify(new WebRTCCall
                {
                    Action = ActionType.Updated,
                    Id = id,
                    holdState = WebRTCHoldState.WebRTCHoldState_HELD
                });
                return true;
            }
            catch
            {
                Log.LogWarning("WebRTC: failed to report hold state callid={Value}", id);
            }
            return false;
        }
        public bool established()
        {
            try
            {
                _owner.Notify(new WebRTCCall
                {
                    Action = ActionType.Updated,
                    Id = id,
                    holdState = WebRTCHoldState.WebRTCHoldState_NOHOLD
                });
                return true;
            }
            catch
            {
                Log.LogWarning("WebRTC: failed to report established state callid={Value}", id);
            }
            return false;
        }
        /// <summary>
        /// The owner is told while the endpoint is still attached. The field is then cleared and
        /// the endpoint disposed at the end of the using scope, so later callbacks see no endpoint.
        /// </summary>
        public bool ended()
        {
            _owner.Ended(this);

            if (theCall != null)
            {
                using var c = theCall;
                theCall = null;
            }
            GC.KeepAlive(theCall);

            return true;
        }
        public bool RequestFailed()
        {
            Log.LogInformation("Requests failed");
            return true;
        }
        /// <summary>
        /// A null display name or caller id is sent as an empty string.
        /// </summary>
        public void PartyUpdated(string? displayName, string? callerId)
        {
            try
            {
                _owner.Notify(new WebRTCCall
                {
                    Action = ActionType.Updated,
                    Id = id,
                    SIPDialogID = theCall?.DialogSetID,
                    other_party_number = callerId ?? "",
                    other_party_displayname = displayName ?? ""
                });
            }
            catch
            {
                Log.LogWarning("WenRTC: failed to updated party info for callid={Value}", id);
            }
        }

        /// <summary>
        /// Chat callbacks are accepted and ignored.
        /// </summary>
        public void message_arrived(string text)
        {
        }
        public void message_failed(string text, int code)
        {
        }
        public void message_delivered(string text)
        {
        }
        public void SipChatAllowed(bool allowed)
        {
        }
        /// <summary>
        /// Asks the client for an offer: the empty sdp with WRTCRequestForOffer marks the request,
        /// and the transaction id travels with it. Unlike the callbacks above, a Notify failure
        /// here propagates to the caller.
        /// </summary>
        public bool RequestAsyncOffer(int transactionID)
        {
            Log.LogInformation("WebRTC: '{SessionId}'.{Number}.{Id}.RequestAsyncOffer({Value})",
                _owner.SessionID4Log, _owner.DNNumber, id, transactionID);
            _owner.Notify(new WebRTCCall
            {
                Action = ActionType.Updated,
                Id = id,
                SIPDialogID = theCall?.DialogSetID,
                transactionId = transactionID,
                sdp = "",
                sdpType = WebRTCEndpointSDPState.WRTCRequestForOffer
            });
            return true;
        }
        /// <summary>
        /// Passes the endpoint's offer to the client for the given transaction; a Notify failure
        /// propagates.
        /// </summary>
        public bool RequestAsyncAnswer(int transactionID, string sdp)
        {
            Log.LogInformation("WebRTC: '{SessionId}'.{Number}.{Id}.RequestAsyncAnswer({Value})",
                _owner.SessionID4Log, _owner.DNNumber, id, transactionID);
            _owner.Notify(new WebRTCCall
            {
                Action = ActionType.Updated,
                Id = id,
                SIPDialogID = theCall?.DialogSetID,
                transactionId = transactionID,
                sdp = sdp,
                sdpType = WebRTCEndpointSDPState.WRTCOffer
            });
            return true;
        }

        /// <summary>
        /// A null or empty id is ignored. Otherwise the id is stored on the endpoint, so later
        /// notifications carry it, and it is pushed to the client even when no endpoint is
        /// attached.
        /// </summary>
        public void SIPDialogSetUpdated(string? sip_dialog_set_id)
        {
            if (!string.IsNullOrEmpty(sip_dialog_set_id))
            {
                if (theCall != null)
                {
                    theCall.DialogSetID = sip_dialog_set_id;
                }
                else
                {
                    Log.LogWarning("SIPDialogSetUpdated: WebRTCEndPoint is not assigned!");
                }

                if (_owner != null)
                {
                    _owner.Notify(new WebRTCCall
                    {
                        Action = ActionType.Updated,
                        Id = id,
                        SIPDialogID = sip_dialog_set_id
                    });
                }
                else
                {
                    Log.LogWarning("SIPDialogSetUpdated: owner is not defined!");
                }
            }
        }
    }
} // namespace MyPhoneServer.Common.WebRTC
