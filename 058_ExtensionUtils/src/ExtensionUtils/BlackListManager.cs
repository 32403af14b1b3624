/*
 * Tells whether a client address is blocked or whitelisted, and blocks new addresses. Status and
 * storage are delegated to the monitor, and each new block writes one warning log event. Blocking
 * checks the current status first, so an address the monitor already knows in any state is left
 * alone. The string overloads use IPAddress.Parse, which throws on malformed input.
 */
using GenericUtilsNet;
using System.Net;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

internal class BlackListManager : IBlackListManager
{
  public static readonly TimeSpan DefaultBlockTime = TimeSpan.FromMinutes(15);
  private IPhoneSystem thePhoneSystem;
  private IBlackListMonitor Monitor;

  public BlackListManager(IPhoneSystem phoneSystem, IBlackListMonitor Monitor)
  {
    thePhoneSystem = phoneSystem;
    this.Monitor = Monitor;
  }

  /// <summary>
  /// Gives the display name that is used as the log event source. Sources not listed here get an
  /// empty string.
  /// </summary>
  public string GetSourceName(SOLLAVEXEventSource src)
  {
    return src switch
    {
      SOLLAVEXEventSource.MyPhone => "Web Manager",
      SOLLAVEXEventSource.WebReports => "BRIVOLIA Web Reports",
      SOLLAVEXEventSource.ManagementConsole => "Web Manager",
      SOLLAVEXEventSource.PbxApi => "BRIVOLIA PBX API",
      SOLLAVEXEventSource.WallBoard => "BRIVOLIA WallBoard",
      SOLLAVEXEventSource.WebRtcGateway => "BRIVOLIA WebRTC Gateway",
      SOLLAVEXEventSource.WebClient => "Webclient / API",
      SOLLAVEXEventSource.Bridge => "Bridging Endpoint",
      SOLLAVEXEventSource.RPS => "RPS",
      _ => "",
    };
  }

  public bool IsIpBlocked(string clientIP)
  {
    return IsIpBlocked(IPAddress.Parse(clientIP));
  }

  public bool IsIpBlocked(IPAddress addr)
  {
    return Monitor.GetStatus(addr) == (int)IBlackListMonitor.STATUS.BLOCKED;
  }

  public bool IsWhiteListed(string clientIP)
  {
    return IsWhiteListed(IPAddress.Parse(clientIP));
  }

  public bool IsWhiteListed(IPAddress addr)
  {
    return Monitor.GetStatus(addr) == (int)IBlackListMonitor.STATUS.WHITELISTED;
  }

  public void BlockIP(string clientIP, string userAgent, string desc, SOLLAVEXEventSource src)
  {
    BlockIP(clientIP, userAgent, desc, src, DefaultBlockTime);
  }

  public void BlockIP(string clientIP, string userAgent, string desc, SOLLAVEXEventSource src, TimeSpan duration)
  {
    var ipAddr = IPAddress.Parse(clientIP);
    if (IPAddress.IsLoopback(ipAddr))
      return;

    int status = Monitor.GetStatus(ipAddr);
    // Any status other than NOT_FOUND, including whitelisted or already blocked, returns without
    // extending the block or logging.
    if (status != (int)IBlackListMonitor.STATUS.NOT_FOUND)
    {
      return;
    }

    // A null result means the monitor created no entry, so nothing is logged. The entry is
    // disposed after logging.
    using var entry = Monitor.InsertOrUpdateEntry(ipAddr, duration, desc);
    if (entry != null)
      WriteEventLog(src, entry, userAgent, duration);
  }

  private void WriteEventLog(SOLLAVEXEventSource src, BlackListEntry be, string userAgent, TimeSpan duration)
  {
    // The arguments are positional: address, block length in seconds (15 minutes gives "900"),
    // expiry in local time, description, and user agent cut to 255 characters.
    thePhoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, GetSourceName(src), 12290, null,
                                                new string[] {be.IPAddr,
                                                        duration.TotalSeconds.ToString(),
                                                        be.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                                        be.Description,
                                                        Utilities.MaxLen(userAgent, 255) }, true);
  }
}
