/*
 * Opens the desktop's browser through xdg-open; false when it can't be started (no desktop).
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PostInstall;

public class LinuxBrowserStarter(ILogger<LinuxBrowserStarter> logger) : IBrowserStarter
{
    public bool OpenBrowserAndNavigateTo(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
            return process != null;
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "Can't open a browser at `{Url}`", url);
            return false;
        }
    }
}
