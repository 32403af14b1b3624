/*
 * Checks the SIP device inventory resolved from the configuration model container. Devices are
 * built from registrar records and looked up by record id or by MAC, and the inventory follows
 * records as they are added, changed or deleted. Registered phones are matched to phone templates,
 * and plug-and-play requests to templates by vendor and model. Each test uses a random MAC,
 * numbers from the base class and a tagged template, and the base class deletes the saved records
 * and template files afterwards.
 */
using Autofac;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Phones;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>SIP device inventory from registrar records, template matching and user-agent classification.</summary>
public sealed class DeviceInventoryTests : ConfigurationModelTestBase
{
    /// <summary>
    /// The first six bytes of a new GUID give 12 upper-case hex digits.
    /// </summary>
    readonly string mac = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..6]);

    RegistrarRecord Register(DN dn, string userAgent, string contact = null)
    {
        var reg = new RegistrarRecord { DN = dn, UserAgent = userAgent, Contact = contact ?? $"<sip:{dn.Number}@192.0.2.10:5062;line=1f2e>;reg-id=1" };
        reg["route"] = "";
        return Save(reg);
    }

    /// <summary>
    /// The model entry ties user agents starting with "{Tag}UA" to the model "{Tag} Model", and the
    /// %%mac_address%%.cfg file name shapes the provisioning link.
    /// </summary>
    string PhoneTemplate() => WriteTemplate("phones", $"""
        <template>
          <header><name>{Tag} Phone</name><type>phone-template</type>
            <models><model ua="{Tag}UA">{Tag} Model</model></models></header>
          <data><device><type>phone</type><deviceconfig filename="%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%]]></deviceconfig></device></data>
        </template>
        """);

    [Fact]
    public void Registered_phones_are_listed_by_id_and_mac_with_what_their_user_agent_tells()
    {
        var ext = NewExtension(Number(1));
        // Turns, for example, "AABBCCDDEEFF" into "aa:bb:cc:dd:ee:ff"; the lookup below uses the
        // plain upper-case form, so both forms must find the same device.
        var colons = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2).ToLowerInvariant()));
        var reg = Register(ext, $"Yealink SIP-T46S 66.86.0.15 {colons}");
        var devices = Start().Resolve<ICfgNetworkDevicesProvider>();

        var device = devices.GetDeviceByMac(mac);

        // Both lookups return the same object.
        Assert.Same(device, devices.GetRegistrarById(reg.ID));
        Assert.Contains(device, devices.RegisteredDevices);
        // Vendor, model and firmware come from the user agent's words, and IP and port from the
        // contact; with no template match the type stays Unknown.
        Assert.Equal(("Yealink", "SIP-T46S", "66.86.0.15", "192.0.2.10", 5062, ext.Number, CfgNetworkDeviceType.Unknown),
            (device.Vendor, device.Model, device.FirmwareVersion, device.Ip, device.SipPort, device.ExtensionNumber, device.DeviceType));
    }

    [Fact]
    public void Inventory_follows_new_and_deleted_registrations_and_leaves_out_mobile_clients()
    {
        var ext = NewExtension(Number(1));
        // The provider exists before the phone registers, so it must pick up later records;
        // WaitFor polls for up to 20 seconds.
        var devices = Start().Resolve<ICfgNetworkDevicesProvider>();
        Assert.DoesNotContain(devices.RegisteredDevices, d => d.ExtensionNumber == ext.Number);

        var phone = Register(ext, "snomD785/10.1.1.1 " + mac);
        // A mobile client record on the same extension, which the Single check below shows is left
        // out.
        Register(ext, "BRIVOLIA Mobile Client 1.0");
        WaitFor(() => devices.GetRegistrarById(phone.ID) != null);
        Assert.Equal(phone.ID, Assert.Single(devices.RegisteredDevices, d => d.ExtensionNumber == ext.Number).Id);
        // With a slash in the first word, vendor and model are split inside it and the firmware
        // follows the slash.
        Assert.Equal(("snom", "D785", "10.1.1.1"), (devices.GetDeviceByMac(mac).Vendor, devices.GetDeviceByMac(mac).Model, devices.GetDeviceByMac(mac).FirmwareVersion));

        phone.Delete();
        WaitFor(() => devices.GetRegistrarById(phone.ID) == null);
        Assert.Null(devices.GetDeviceByMac(mac));
    }

    [Fact]
    public void A_phone_that_registers_with_another_mac_is_no_longer_found_by_the_old_one()
    {
        var phone = Register(NewExtension(Number(1)), "snomD785/10.1.1.1 " + mac);
        var devices = Start().Resolve<ICfgNetworkDevicesProvider>();
        Assert.NotNull(devices.GetDeviceByMac(mac));

        var other = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..6]);
        // Saving the record with a new MAC must drop the old MAC's entry, not just add the new
        // one.
        phone.UserAgent = "snomD785/10.1.1.1 " + other;
        phone.Save();
        WaitFor(() => devices.GetDeviceByMac(other) != null);
        Assert.Null(devices.GetDeviceByMac(mac));
    }

    [Fact]
    public void A_registered_phone_is_matched_to_the_template_of_its_extensions_device()
    {
        var file = PhoneTemplate();
        var ext = NewExtension(Number(1));
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = ProvType.LocalLan;
        local.Secret = "devsecret";
        // The MAC is stored in lower case, and ProvisioningFilename2 names the template's model.
        var pd = new PhoneDevice { MAC = mac.ToLowerInvariant(), TemplateFilename = file, ProvisioningFilename2 = Tag + " Model" };
        local.Save(pd);
        ext.PhoneDevices = [pd];
        ext.Save();
        // The user agent starts with the template's ua value.
        var reg = Register(ext, $"{Tag}UA 1.2.3");

        var device = Start().Resolve<ICfgNetworkDevicesProvider>().GetRegistrarById(reg.ID);

        // The link joins the device secret and the file name built from the template's
        // %%mac_address%%.cfg pattern.
        Assert.Equal((CfgNetworkDeviceType.HardwarePhone, file, mac, $"/provisioning/devsecret/{mac}.cfg"),
            (device.DeviceType, device.TemplateName, device.MacAddress, device.ProvLink));
        Assert.Equal(CfgNetworkDeviceCapabilities.CanBeProvisioned | CfgNetworkDeviceCapabilities.CanBeRebooted
            | CfgNetworkDeviceCapabilities.CanBeUpgraded | CfgNetworkDeviceCapabilities.HasWebInterface, device.Capabilities);
        Assert.Equal(ProvType.LocalLan, device.PhoneDevice.ProvisionType);
    }

    [Fact]
    public void A_plug_and_play_request_is_matched_to_a_phone_template_by_vendor_and_model()
    {
        PhoneTemplate();
        // The MAC arrives lower case behind a "MAC" prefix, the vendor and model parameters join
        // to "{Tag} Model", and the contact carries port 5066.
        var info = new DeviceInfo
        {
            NetworkAddress = "192.0.2.30",
            MAC = "MAC" + mac.ToLowerInvariant(),
            UserAgent = $"{Tag} Model 2.0",
            Parameters = $"fw_ver=\"2.0\";model=\"Model\";vendor=\"{Tag}\";contact=sip:200@192.0.2.30:5066",
        };

        var device = Start().Resolve<ICfgNetworkDevicesProvider>().GetDeviceForPNP(info);

        // The prefix is gone and the case matches the upper-case mac; the web link is http plus
        // the network address.
        Assert.Equal((CfgNetworkDeviceType.HardwarePhone, Tag + " Model", mac, 5066, "2.0", "http://192.0.2.30"),
            (device.DeviceType, device.TemplateInfo?.Name, device.MacAddress, device.SipPort, device.FirmwareVersion, device.InterfaceLink));
        Assert.Equal(CfgNetworkDeviceCapabilities.New | CfgNetworkDeviceCapabilities.AssignExtension | CfgNetworkDeviceCapabilities.HasWebInterface,
            device.Capabilities);
    }

    [Fact]
    public void Own_clients_are_classified_by_their_user_agent()
    {
        // The WebRTC proxy's user agent has no version, so its firmware version comes from this
        // parameter.
        SetParameter("VERSION", "20.0.7.1");
        var ext = NewExtension(Number(1));
        var android = Register(ext, "BRIVOLIAPhone for Android 18.0.1");
        var webrtc = Register(ext, "BRIVOLIA WebRTC proxy");
        var web = Register(ext, "Webclient 20.1");
        var devices = Start().Resolve<ICfgNetworkDevicesProvider>();

        // The app's version comes from the end of its user agent, and no MAC is found, so
        // MacAddress is empty.
        Assert.Equal((CfgNetworkDeviceType.SOLLAVEXPhoneForAndroid, "BRIVOLIA", "App for Android", "18.0.1", ""),
            Describe(devices.GetRegistrarById(android.ID)));
        Assert.Equal((CfgNetworkDeviceType.Unknown, "BRIVOLIA", "Web Client", "20.0.7.1", ""), Describe(devices.GetRegistrarById(webrtc.ID)));
        // A plain web client keeps its own model word and the version 20.1 from its user agent.
        Assert.Equal((CfgNetworkDeviceType.Unknown, "BRIVOLIA", "Webclient", "20.1", ""), Describe(devices.GetRegistrarById(web.ID)));
    }

    static (CfgNetworkDeviceType, string, string, string, string) Describe(SIPDevice d) => (d.DeviceType, d.Vendor, d.Model, d.FirmwareVersion, d.MacAddress);
}
