/*
 * Creates an IVR on a tenant under the given number, setting ALLOW_LAN_ONLY to 1 and Timeout to
 * 60.
 */
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class IVRHelper
    {
        public static IVR CreateIVR(string newDn, Tenant tenant)
        {
            var res = tenant.CreateIVR(newDn);
            res.SetProperty("ALLOW_LAN_ONLY", "1");
            res.Timeout = 60;
            return res;
        }
    }
}
