/*
 * Creates a fax extension on a tenant with LAN-only registration set, and returns it without
 * saving it.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class FaxHelper
{
    public static FaxExtension CreateFax(this Tenant tenant, string number)
    {
        var fax = tenant.CreateFaxExtension(number);
        fax.SetProperty("ALLOW_LAN_ONLY", "1");
        return fax;
    }
}
