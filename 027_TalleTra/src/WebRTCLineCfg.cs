/*
 * Holds the five strings a SIP line needs to log in and reach its servers.
 */
namespace TalleTra;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
public record WebRTCLineCfg(string AuthPass, string AuthUser, string User, string Proxy, string Server);
