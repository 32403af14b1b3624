/*
 * Holds one call's state: the session and meeting it belongs to, the phone system's call record,
 * the JSON request, the phone system's SDP and the transaction id.
 */
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class PhoneCallRow
    {
        public string SessionId { get; set; }
        public string MeetingId { get; set; }
        public WebRTCCall WebRTCCall { get; set; }
        public JObject Request { get; set; }
        public string PbxSdp { get; set; }
        public int TransactionId { get; set; }

        public PhoneCallRow(WebRTCCall phoneCall)
        {
            WebRTCCall = phoneCall;
        }
        /// <summary>
        /// Every constructor leaves WebRTCCall non-null.
        /// </summary>
        public PhoneCallRow()
        {
            WebRTCCall = new WebRTCCall();
        }

        /// <summary>
        /// sdpTransactionId is written both to TransactionId and to WebRTCCall.transactionId, and
        /// callId becomes WebRTCCall.Id.
        /// </summary>
        public PhoneCallRow(int callId, string sessionId, string meetingId, int sdpTransactionId, JObject jo)
        {
            WebRTCCall = new WebRTCCall();
            SessionId = sessionId;
            MeetingId = meetingId;
            Request = jo;
            TransactionId = sdpTransactionId;
            WebRTCCall.Id = callId;
            WebRTCCall.transactionId = sdpTransactionId;
        }
    }
}
