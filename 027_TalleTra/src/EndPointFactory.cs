/*
 * Exposes the static entry points into the native handler library. The two initialization calls
 * start the WebRTC and SIP media handler with its network interfaces, UDP port ranges, video
 * bandwidth cap, log settings and feature switches. InitializeEx differs from Initialize only by
 * the extra ICE-lite switch. Deinitialize stops the handler, and each native call reports success
 * as a bool. CreateWebRTCLine produces a line whose own callback bridge carries registration and
 * incoming-call events back to the given handler.
 */
using System.Runtime.InteropServices;

namespace TalleTra
{
    /// <summary>
    /// Holds no state; every member is static, so creating an instance gains nothing.
    /// Initialization must succeed before lines place or receive calls. Each first/last pair bounds
    /// one UDP range, for example RTP ports 10000 to 20000. CreateWebRTCLine passes cfg's Server,
    /// Proxy, User, AuthUser and AuthPass straight to WebRTCLineImpl, which builds the native line
    /// at once. No SIP registration happens until Register is called on the returned line.
    /// </summary>
    public class EndPointFactory
	{
		/// <summary>
		/// Initializes the WebRTC Handler.
		/// This must be called before any outgoing/incoming WebRTC Calls are made
		/// </summary>
		/// <param name="nwebRTCExternalAddress">The external IP address for the WebRTC Calls.</param>
		/// <param name="nwebRTCInterface">The WebRTC Endpoints Network Interface name.</param>
		/// <param name="nSIPInterface">The SIP Network Interface name.</param>
		/// <param name="SIPPort">The SIP UDP Port.</param>
		/// <param name="firstRTPPort">The first UDP Port for RTP.</param>
		/// <param name="lastRTPPort">The last UDP Port for RTP.</param>
		/// <param name="firstWebRTCPort">The first UDP Port for WebRTC.</param>
		/// <param name="lastWebRTCPort">The last UDP Port for WebRTC.</param>
		/// <param name="maxVideoBandwidth">The maximum Video Bandwidth.</param>
		/// <param name="nlogfile">The log file</param>
		/// <param name="AllowOddPortsForWebRTCMedia">Determines if we allow odd ports for WebRTC Media</param>
		/// <param name="loglevel">The log level, an integer.</param>
		/// <param name="allowSMS">Determines if we accept SMS Messages.</param>
		/// <param name="allowPartyInfo">Determines if we need Partyinformation in SIP.</param>
		[DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Initialize(string nwebRTCExternalAddress,string nwebRTCInterface, string nSIPInterface, int SIPPort, int firstRTPPort, int lastRTPPort, int firstWebRTCPort, int lastWebRTCPort, int maxVideoBandwidth, string nlogfile, bool AllowOddPortsForWebRTCMedia, int loglevel, bool allowSMS, bool allowPartyInfo);

		/// <summary>
		/// Initializes the WebRTC Handler.
		/// This must be called before any outgoing/incoming WebRTC Calls are made.
		/// </summary>
		/// <param name="nwebRTCExternalAddress">The external IP address for the WebRTC Calls.</param>
		/// <param name="nwebRTCInterface">The WebRTC Endpoints Network Interface name.</param>
		/// <param name="nSIPInterface">The SIP Network Interface name.</param>
		/// <param name="SIPPort">The SIP UDP Port.</param>
		/// <param name="firstRTPPort">The first UDP Port for RTP.</param>
		/// <param name="lastRTPPort">The last UDP Port for RTP.</param>
		/// <param name="firstWebRTCPort">The first UDP Port for WebRTC.</param>
		/// <param name="lastWebRTCPort">The last UDP Port for WebRTC.</param>
		/// <param name="maxVideoBandwidth">The maximum Video Bandwidth.</param>
		/// <param name="nlogfile">The log file.</param>
		/// <param name="AllowOddPortsForWebRTCMedia">Determines if we allow odd ports for WebRTC Media.</param>
		/// <param name="loglevel">The log level, an integer.</param>
		/// <param name="allowSMS">Determines if we accept SMS Messages.</param>
		/// <param name="allowPartyInfo">Determines if we need Partyinformation in SIP.</param>
		/// <param name="use_icelite">Determines if you only put one candidate in ICE negotation.</param>
		[DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeEx(string nwebRTCExternalAddress, string nwebRTCInterface, string nSIPInterface, int SIPPort, int firstRTPPort, int lastRTPPort, int firstWebRTCPort, int lastWebRTCPort, int maxVideoBandwidth, string nlogfile, bool AllowOddPortsForWebRTCMedia, int loglevel, bool allowSMS, bool allowPartyInfo, bool use_icelite);

		/// <summary>
		/// Deinitializes the WebRTC Handler.
		/// </summary>
		[DllImport("OBLEREXWebRTCHandler", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Deinitialize();

		/// <summary>
		/// Create a WebRTCLine, this is an end-to-end connection between two WebRTC Clients.  
		/// A line consists of a SIP Server, a SIP Proxy, My User as seen i this SIP Server, 
		/// and my AuthorizionUsername and Password for that SIP-server (if more chalenges are received).  
		/// If you never get a challenge, please use the same AuthorizationUsername as you User, and use an empty string for the Password.
		/// </summary>
		/// <param name="cfg">The WebRTC Line Configuration for the line we are trying to create.</param>
		/// <param name="handler">The handler belonging to the WebRTC object.</param>
		public static WebRTCLine CreateWebRTCLine(WebRTCLineCfg cfg, IWebRTCLineHandler handler) =>
            new WebRTCLineImpl(cfg, handler);
    }

}
