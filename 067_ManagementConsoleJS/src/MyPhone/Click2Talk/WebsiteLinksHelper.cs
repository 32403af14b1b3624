/*
 * Resolves a website link to its DN number by reading the pv_dn value from the S_WEBSITELINK
 * statistics for that link.
 */
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.MyPhone.Click2Talk;

internal class WebsiteLinksHelper : IWebsiteLinksHelper
{
    private readonly IPhoneSystem _phoneSystem;

    public WebsiteLinksHelper(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
    }

    public string GetDnNumberFromRoute(string link)
    {
        using var stats = _phoneSystem.CreateStatistics("S_WEBSITELINK", link);
        return stats["pv_dn"];
    }
}
