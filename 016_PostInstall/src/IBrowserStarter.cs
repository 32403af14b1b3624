/*
 * Opens a browser at a URL and reports whether that worked.
 */
namespace PostInstall;

public interface IBrowserStarter
{
    bool OpenBrowserAndNavigateTo(string url);
}
