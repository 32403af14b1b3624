/*
 * Declares what owns a browser voice call. It receives endpoint and call updates and learns when a
 * call ends. It places calls and changes their SDP state, and it adjusts the caller's name and ID.
 */
using ProtoBuf;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common.WebRTC
{
    interface ICallOwner
    {
        void Notify(MyWebRTCEndpoint msg);
        void Notify(WebRTCCall notifyCall);
        void Ended(MyPhoneWebRTCCall call);

        string SessionID { get; }
        string SessionID4Log { get; }
        string DNNumber { get; }
        /// <summary>
        /// Returns a protobuf-net IExtensible message, so the reply can be serialized as it stands.
        /// </summary>
        IExtensible MakeCall(string destination, string sdp, int? transactionId, string CallerDisplayName, string CallerID, ActiveConnection pickup);
        IExtensible ChangeSDPState(int callid, WebRTCEndpointSDPState? newstate, int? transactionId, string sdp, string destination, string CN, string CID, ActiveConnection pickup);
        void EndSession();
        string AdjustCallerDisplayName(string requestedDisplayName);
        string AdjustCallerID(string requestedCallerID);
        bool IsWebRtcLocal { get; }
        string ClientIP { get; }
        void SinkCalls();
        bool SinkMe { get; }
    }
}
