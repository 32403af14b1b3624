/*
 * Declares one call's controls: supplying SDP, hold, hang-up, text and touch tones, with a
 * settable listener for its events.
 */
namespace TalleTra
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    public interface WebRTCEndPoint: IDisposable
    {

        bool provideSDP(int transactionID, bool isOffer, string sdp);

        bool hold();

        bool terminate();

        bool sendSMS(string text);

        bool sendDtmf(char dtmf);

        IWebRTCEndpointHandler Listener { set; get; }

        bool isInitialized { get; }
        string DialogSetID { get; set;}
  }
}
