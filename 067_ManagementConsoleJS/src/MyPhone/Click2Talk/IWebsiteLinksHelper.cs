/*
 * Contract that extracts a DN number string from a website link route.
 */
namespace ManagementConsoleJS.MyPhone.Click2Talk
{
    public interface IWebsiteLinksHelper
    {
        string GetDnNumberFromRoute(string link);
    }
}
