/*
 * Maps a registered SIP device to the PhoneRegistrar contract: the constructor copies its fields,
 * then sets FirmwareAvailable when the first local firmware for its user agent differs in version.
 */
using _BRIVOLIA.Firmwares;
using ConfigurationManagementModel.Phones;
using ProductUpdater.Services;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "PhoneRegistrar")]
public class XPhoneRegistrar
{
    public XPhoneRegistrar(SIPDevice device, IFirmwareRepository firmwares, bool phoneAllowMultiFirmwares)
    {
        MAC = device.MacAddress;
        Capabilities = (int)device.Capabilities;
        UserAgent = device.UserAgent;
        IpAddress = device.Ip;
        InterfaceLink = device.InterfaceLink;
        FirmwareVersion = device.FirmwareVersion;
        // Prefers the brand name and falls back to the vendor when it is null.
        Vendor = device.BrandName ?? device.Vendor;
        Model = device.Model;

        // Check for updates
        if (!phoneAllowMultiFirmwares && !string.IsNullOrEmpty(device.UserAgent))
        {
            // Runs only when multiple firmwares are not allowed and the user agent is non-empty;
            // otherwise FirmwareAvailable stays null.
            var firmwareAlt = firmwares.GetLocalFirmware(device.UserAgent)?.GetFirmwares()?.FirstOrDefault();
            // Any nonzero comparison, older or newer, sets it; e.g. device 1.2.3 against local
            // 1.2.4 gives FirmwareAvailable 1.2.4.
            if (firmwareAlt != null && VersionStringComparer.CompareStatic(FirmwareVersion, firmwareAlt.Value.Version) != 0)
                FirmwareAvailable = firmwareAlt.Value.Version;
        }
    }

    [DataMember]
    public int? Capabilities { get; set; }

    [DataMember]
    public string? Vendor { get; set; }

    [DataMember]
    public string? Model { get; set; }

    [DataMember]
    public string? MAC { get; set; }

    [DataMember]
    public string? UserAgent { get; set; }

    [DataMember]
    public string? IpAddress { get; set; }
    
    [DataMember]
    public string? InterfaceLink { get; set; }

    [DataMember]
    public string? FirmwareVersion { get; set; }
    
    [DataMember]
    public string? FirmwareAvailable { get; set; }
}
