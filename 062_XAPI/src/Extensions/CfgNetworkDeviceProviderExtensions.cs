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
            // device that has it, even when that device's extension does not match, so a later
            // device with the same MAC is never considered; the scan stops once every MAC is
            // found.
            if(reqMacs.Remove(device.MacAddress)) {
                if(extensionId == null || extensionId == device.ExtensionId)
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
