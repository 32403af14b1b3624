/*
 * Identifies which component raised an event, numbered 0 to 8 with no gaps. Because the numbers
 * are explicit, adding a member at the end keeps the existing values, while renumbering one
 * changes what stored or sent numbers mean.
 */
namespace ExtensionUtils
{
    /// <summary>
    /// The default value zero is MyPhone, so an unset field of this type reads as that source.
    /// </summary>
    public enum SOLLAVEXEventSource
    {
        /// <summary>
        /// BRIVOLIA Mobile App
        /// </summary>
        MyPhone = 0,
        /// <summary>
        /// WebReports service if it's running side-by-side with the PBX
        /// </summary>
        WebReports = 1,
        /// <summary>
        /// BRIVOLIA Management Console
        /// </summary>
        ManagementConsole = 2,
        /// <summary>
        /// SDK
        /// </summary>
        PbxApi = 3,
        /// <summary>
        /// SOLLAVEX.WallBoard component
        /// </summary>
        WallBoard = 4,
        /// <summary>
        /// SOLLAVEX.WebRtcGateway component
        /// </summary>
        WebRtcGateway = 5,
        /// <summary>
        /// Snapi Phone through Web Client (not implemented, but reserved)
        /// </summary>
        WebClient = 6,
        /// <summary>
        /// Zoom Phone Bridge
        /// </summary>
        Bridge = 7,
        /// <summary>
        /// BRIVOLIA Resource Allocation Service
        /// </summary>
        RPS = 8,
        Administrator = 9,
        LoginFailed = 10,
        SipPeerInvite = 11,
        TSPI = 12,
        Tapi = 13,
        Authentication,
        AuthCustom,
        CaptchaValidation,
        LogonFailedMgmt,
        Provisioning,
        SOLLAVEXConfig,
    }
}
