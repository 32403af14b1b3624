// Stand-in for the configuration object model: members the user-client server (049) calls.
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    /// <summary>The address of the update server (parameter DOWNLOADS_URL).</summary>
    string DownloadsUrl();
}
