/*
 * Opens the user's default browser through the shell; false when that fails.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PostInstall;

public class WindowsBrowserStarter(ILogger<WindowsBrowserStarter> logger) : IBrowserStarter
{
    public bool OpenBrowserAndNavigateTo(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "Can't open a browser at `{Url}`", url);
            return false;
        }
    }
}
