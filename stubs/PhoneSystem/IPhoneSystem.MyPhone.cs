// Stand-in for the configuration object model: members the user-client server (049) calls.
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    /// <summary>The address of the update server (parameter DOWNLOADS_URL).</summary>
    string DownloadsUrl();

    /// <summary>Asks the core to place a call from the DN; recorded as a command, no call is placed.</summary>
    CoreCommand MakeCall(string number, Dictionary<string, string> parameters);
}
