/*
 * Finds registered phones by MAC address, optionally limited to one extension.
 */
using ConfigurationManagementModel.Phones;

namespace XAPI.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class CfgNetworkDeviceProviderExtensions
{
    internal static List<SIPDevice> GetActivePhones(this ICfgNetworkDevicesProvider phoneProvider, string[] macs, int? extensionId)
    {
        List<SIPDevice> result = [];

        HashSet<string> reqMacs = macs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(SIPDevice device in phoneProvider.RegisteredDevices) {
            // Matching ignores case, and each requested MAC is used up by the first registered
            // device that has it and whose extension matches, so a later device with the same
            // MAC is then skipped; the scan stops once every MAC is
            // found.
            if((extensionId == null || extensionId == device.ExtensionId) && reqMacs.Remove(device.MacAddress)) {
                result.Add(device);
                if(reqMacs.Count == 0) {
                    break;
                }
            }
        }

        return result;
    }

    internal static SIPDevice? GetActivePhone(this ICfgNetworkDevicesProvider phoneProvider, string mac, int extensionId)
    {
        return phoneProvider.GetActivePhones([mac], extensionId).FirstOrDefault();
    }
}
