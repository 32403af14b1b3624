/*
 * Declares the callbacks a call uses to report to its owner: SDP requests, hold and connection
 * state, party changes, chat results and dialog set changes.
 */
namespace TalleTra
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    public interface IWebRTCEndpointHandler
    {
        string getOffer();
        string getAnswer(string offer);
        bool setAnswer(string answer);
        bool hold();
        bool held();
        bool established();
        bool ended();
        bool RequestFailed();
        void PartyUpdated(string displayName, string callerId);
        void message_arrived(string text);
        void message_failed(string text, int code);
        void message_delivered(string text);
        void SipChatAllowed(bool allowed);
        /// <summary>
        /// The transaction ID pairs with the one WebRTCEndPoint.provideSDP takes back.
        /// </summary>
        bool RequestAsyncOffer(int transactionID);
        bool RequestAsyncAnswer(int transactionID, string sdp);
        void SIPDialogSetUpdated(string sip_dialog_set_id);
    }
}
