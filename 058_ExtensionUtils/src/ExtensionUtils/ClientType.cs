/*
 * Recognises client kinds by an ordinal, case-sensitive prefix of the client info string. Null
 * info matches neither kind.
 */
using System;

namespace ExtensionUtils
{
  public static class ClientType
  {
    public const string WebClient = "Webclient";
    public const string DesktopApp = "BRIVOLIADesktopApp";

    public static bool IsWebclient(string clientInfo)
    {
      return clientInfo?.StartsWith(WebClient, StringComparison.Ordinal) ?? false;
    }

    public static bool IsDesktopApp(string clientInfo)
    {
      return clientInfo?.StartsWith(DesktopApp, StringComparison.Ordinal) ?? false;
    }
  }
}
