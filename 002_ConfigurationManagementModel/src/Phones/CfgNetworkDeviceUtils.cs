/*
 * Classifies a SIP user-agent string as client type, manufacturer, model, version text and
 * capabilities by testing known prefixes in order. The first match wins, a string matching no test
 * gives null, and the manufacturer is the same constant in every result.
 */
using System;
using System.Linq;

namespace ConfigurationManagementModel.Phones;

public static class CfgNetworkDeviceUtils
{
    public static (CfgNetworkDeviceType deviceType, string vendor, string model, string firmware,
        CfgNetworkDeviceCapabilities capabilities)? GetClientInfo(string ua, IVersionService versionService)
    {
        // These are the defaults for branches that don't set them: Unknown type, no capabilities
        // and empty version.
        var deviceType = CfgNetworkDeviceType.Unknown;
        var manufacturer = "BRIVOLIA";
        string model;
        var caps = CfgNetworkDeviceCapabilities.None;
        var version = "";

        if (ExtensionUtils.ClientType.IsWebclient(ua))
        {
            model = "Webclient";
            // Version is the text after the first 10 characters; the other branches slice after
            // their own fixed counts the same way.
            version = ua[10..];
        }
        else if (ExtensionUtils.ClientType.IsDesktopApp(ua))
        {
            model = "DesktopApp";
            version = ua[19..];
        }
        else if (ua.StartsWith("BRIVOLIA Teams Agent", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.Unknown;
            model = "Teams Agent";
            version = string.Empty;
        }
        else if (ua.StartsWith("BRIVOLIAPhone for MAC", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForMac;
            model = "App for Mac";
            version = ua[22..];
            // Only the two branches that set CanBeProvisioned report that capability.
            caps = CfgNetworkDeviceCapabilities.CanBeProvisioned;
        }
        else if (ua.StartsWith("BRIVOLIAPhone for iPhone", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForMac;
            model = "App for iOS";
            version = ua[25..];
        }
        else if (ua.StartsWith("BRIVOLIAPhone for iOS", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForMac;
            model = "App for iOS";
            version = ua[22..];
        }
        else if (ua.StartsWith("BRIVOLIAPhone for Android", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForAndroid;
            model = "App for Android";
            version = ua[26..];
        }
        else if (ua.StartsWith("BRIVOLIA Windows8 Phone ver.", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForWindows;
            model = "App for Windows";
            version = ua[28..];
        }
        else if (ua.StartsWith("BRIVOLIAPhone for Windows", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForWindows;
            model = "App for Windows";
            version = ua[25..];
            caps = CfgNetworkDeviceCapabilities.CanBeProvisioned;
        }
        else if (ua.StartsWith("BRIVOLIAPhone 6", StringComparison.Ordinal))
        {
            deviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForWindows;
            model = "App for Windows";
            // Takes the last space-separated word, so a user agent ending in " 6.0.1" gives
            // version 6.0.1.
            version = ua.Split(' ').LastOrDefault();
        }
        else if (ua.StartsWith("BRIVOLIA Push Service", StringComparison.Ordinal))
        {
            model = "Push Service";
            deviceType = CfgNetworkDeviceType.SOLLAVEXPushService;
        }
        else if (ua.StartsWith("BRIVOLIA Dialer", StringComparison.Ordinal))
        {
            model = "Dialer";
            deviceType = CfgNetworkDeviceType.SOLLAVEXDialer;
        }
        else if (ua.StartsWith("BRIVOLIA WebRTC proxy", StringComparison.Ordinal))
        {
            model = "Web Client";
            version = versionService.Version.ToString();
        }
        else if (ua.StartsWith("BRIVOLIA", StringComparison.Ordinal))
        {
            // This catch-all for the bare prefix must stay after the more specific prefix tests
            // above it. It reports Unknown type and an empty version.
            model = "System";
        }
        else
        {
            // Any other user agent gives null rather than an Unknown tuple.
            return null;
        }

        return (deviceType, manufacturer, model, version, caps);
    }
}
