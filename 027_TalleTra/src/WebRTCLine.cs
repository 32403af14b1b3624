/*
 * Declares one SIP account's line: registration, teardown and placing outgoing calls, each
 * returning a WebRTCEndPoint whose events go to the listener passed in.
 */
namespace TalleTra{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
  //Each WebRTC Line corresponds to a SIP Account
  public interface WebRTCLine
  {
    void Register();

    void Unregister();

    void Destroy();

    WebRTCEndPoint MakeCall(IWebRTCEndpointHandler listener, string sdp, string destination, string DisplayName, string CallerID, string clientId, bool IsWebRTCClientLocal, string clientIP);

    /// <summary>
    /// Same as the other overload, plus three call pickup strings.
    /// </summary>
    WebRTCEndPoint MakeCall(IWebRTCEndpointHandler listener, string sdp, string destination, string DisplayName, string CallerID, string clientId, bool IsWebRTCClientLocal, string clientIP, string pickupStr, string pickupTo, string pickupToDisplayName);

    IWebRTCLineHandler Handler { get; }

  }
}
