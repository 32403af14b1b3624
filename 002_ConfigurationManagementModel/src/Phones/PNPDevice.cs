/*
 * Builds a read-only description of a device found on the network from its DeviceInfo. It holds
 * the address, the normalised MAC, the SIP details parsed from its parameters and a
 * classification. The constructor first asks the provider whether the user agent belongs to an FXS
 * gateway template. Otherwise it checks the user agent against known softphone app prefixes, and
 * failing that looks up a hardware phone template by reported model and vendor. Capabilities,
 * DeviceType, Vendor, Model and FirmwareVersion are set separately in each branch. For template
 * phones, a proxy parameter marks the device as reached through a border controller, which the
 * injected service resolves by IP.
 */
using System;
using SOLLAVEX.Configuration;
using _BRIVOLIA.SBC;
using GenericUtilsNet;
using LoggerNet;
using ConfigurationManagementModel.Phones;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel.Phones
{
    /// <summary>
    /// Represents Plug and Play device in PnpKeeper 
    /// </summary>
    public class PNPDevice : IProvisionDevice
    {
        /// <summary>
        /// Set only in the hardware-phone branch; null for gateways, softphone apps and unknown
        /// devices.
        /// </summary>
        public PhoneTemplate TemplateInfo { get; }
        
        /// <summary>
        /// Database ID
        /// </summary>
        public int Id { get; }

        public CfgNetworkDeviceType DeviceType { get; }

        public string Model { get; }

        public string Vendor { get; }

        /// <summary>
        /// True if device is connected via SBC
        /// </summary>
        public bool ViaSBC { get; }

        /// <summary>
        /// May be a device IP or SBC name
        /// </summary>
        public string Ip { get; }

        /// <summary>
        /// Always built from the device's own network address, even when Ip is later rewritten for
        /// a border controller.
        /// </summary>
        public string InterfaceLink { get; }

        /// <summary>
        /// from Parameters
        /// </summary>
        public int SipPort { get; }

        public string MacAddress { get; }

        public CfgNetworkDeviceCapabilities Capabilities { get; }

        public string Contact { get; }

        public string Proxy { get; }

        /// <summary>
        /// SBC IP parameter
        /// </summary>
        public string SbcIp { get; } = String.Empty;

        /// <summary>
        /// SBC name
        /// </summary>
        public string SbcName { get; } = String.Empty;

        /// <summary>
        ///  Device firmware version
        /// </summary>
        public string FirmwareVersion { get; } = String.Empty;

        public PNPDevice(ICfgTemplateInfoProvider provider,
                         DeviceInfo deviceInfo,
                         ISbcService resolver)
        {
            Id = deviceInfo.ID;
            Ip = deviceInfo.NetworkAddress;
            InterfaceLink = $"http://{Utilities.SquareBracketsOverIpV6(deviceInfo.NetworkAddress)}";
            // The literal text "MAC" is removed before normalising.
            MacAddress = SIPDevice.NormalizeMAC(deviceInfo.MAC.Replace("MAC", ""));
            DeviceInfoParametersParser paramParser = new DeviceInfoParametersParser(deviceInfo.Parameters);
            Contact = paramParser.Contact;
            Proxy = paramParser.Proxy;
            SipPort = paramParser.SipPort;
            string userAgent = deviceInfo.UserAgent;
            string modelId;

            // In the gateway branch TemplateInfo stays null and DeviceType keeps its default
            // value.
            if (provider.SearchFxsByUserAgent(userAgent, out modelId) != null)
            {
                Vendor = paramParser.Vendor;
                Model = paramParser.Model;
                FirmwareVersion = paramParser.FirmwareVersion;
                Capabilities = CfgNetworkDeviceCapabilities.New | CfgNetworkDeviceCapabilities.HasWebInterface;
            }
            else
            {
                // Capabilities starts at its default here, so this is the same as assigning New.
                Capabilities |= CfgNetworkDeviceCapabilities.New;

                // The prefix checks are ordinal and case-sensitive, and the first matching branch
                // wins.
                if ( userAgent.StartsWith("BRIVOLIAPhone for MAC", StringComparison.Ordinal) )
                {
                    Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                    DeviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForMac;
                    Vendor = "BRIVOLIA";
                    Model = "App for Mac";
                    // For "x/1.2.3" the version becomes "1.2.3". Without a '/', FirmwareVersion
                    // keeps its empty default.
                    string[] arr = paramParser.FirmwareVersion.Split('/');
                    if ( arr.Length > 1 )
                    {
                        FirmwareVersion = arr[1];
                    }
                }
                else if ( userAgent.StartsWith("BRIVOLIAPhone for iPhone", StringComparison.Ordinal) )
                {
                    Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                    DeviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForMac;
                    Vendor = "BRIVOLIA";
                    Model = "App for iOS";
                    string[] arr = paramParser.FirmwareVersion.Split('/');
                    if ( arr.Length > 1 )
                    {
                        FirmwareVersion = arr[1].Trim();
                    }
                }
                else if ( userAgent.StartsWith("BRIVOLIAPhone for Android", StringComparison.Ordinal) )
                {
                    Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                    Vendor = "BRIVOLIA";
                    Model = "App for Android";
                    DeviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForAndroid;
                    // Keeps both halves of the reported firmware, so "x/1.2" becomes "x 1.2".
                    FirmwareVersion = paramParser.FirmwareVersion.Replace("/", " ");
                }
                else if ( userAgent.StartsWith("BRIVOLIAPhone for Windows 8", StringComparison.Ordinal) )
                {
                    Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                    Vendor = "BRIVOLIA";
                    Model = "App for Windows";
                    DeviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForWindows;
                    // The version here comes from the model field: "w 18.0" gives "18.0", and any
                    // other shape is used whole.
                    string[] modelParts = paramParser.Model.Split(' ');
                    FirmwareVersion = modelParts.Length == 2 ? modelParts[1] : paramParser.Model;
                }
                else if ( userAgent.StartsWith("BRIVOLIAPhone for Windows", StringComparison.Ordinal) )
                {
                    Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                    DeviceType = CfgNetworkDeviceType.SOLLAVEXPhoneForWindows;
                    Vendor = "BRIVOLIA";
                    Model = "App for Windows";
                    FirmwareVersion = paramParser.FirmwareVersion;
                }
                else
                {
                    TemplateInfo = provider.GetTemplateInfoByUserAgent(paramParser.Model, paramParser.Vendor);
                    if ( TemplateInfo != null )
                    {
                        Capabilities |= CfgNetworkDeviceCapabilities.AssignExtension;
                        DeviceType = CfgNetworkDeviceType.HardwarePhone;
                        // A non-empty proxy parameter is taken to mean the phone is reached
                        // through a border controller.
                        if ( !string.IsNullOrEmpty(paramParser.Proxy) )
                        {
                            string[] sbsIpArr = paramParser.SbcIp.Split(':');
                            SBC sbc = resolver.ResolveSbcGeneric(sbsIpArr[0]);

                            if ( sbc != null )
                            {
                                Log.Debug($"Found SBC '{sbc.DisplayName}' for device {MacAddress}");
                            }
                            else
                            {
                                Log.Debug($"SBC with IP {sbsIpArr[0]} not found for device {MacAddress}");
                            }

                            // When the controller is not resolved, the raw SbcIp parameter, port
                            // included, is shown instead.
                            string displayName = sbc?.DisplayName ?? paramParser.SbcIp;

                            Ip = paramParser.SipIpPort + " via SBC " + displayName;
                            ViaSBC = true;
                            SbcIp = paramParser.SbcIp;
                            // SbcName stays empty when the controller could not be resolved.
                            SbcName = sbc?.Name ?? "";
                        }
                        else
                        {
                            // A web interface is offered only to template phones reached directly,
                            // never to those behind a border controller.
                            Capabilities |= CfgNetworkDeviceCapabilities.HasWebInterface;
                        }
                    }
                    else
                    {
                        DeviceType = CfgNetworkDeviceType.Unknown;
                    }

                    // Runs whether or not a template was found, turning missing parameters into
                    // empty strings.
                    Vendor = paramParser.Vendor ?? "";
                    Model = paramParser.Model ?? "";
                    FirmwareVersion = paramParser.FirmwareVersion ?? "";
                }
            }
        }

        #region Nested Types

        /// <summary>
        /// Takes only the DeviceInfo; the provider and resolver arguments are left for the
        /// container to supply.
        /// </summary>
        public delegate PNPDevice Factory(DeviceInfo deviceInfo);

        #endregion
    }
}
