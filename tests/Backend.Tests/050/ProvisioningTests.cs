/*
 * Tests provisioning file serving through an IProvisioning resolved from a freshly started host.
 * It covers phone files found by MAC under a secret or the generic folder, files fetched for a
 * known extension, FXS device files, and static files from the interface folder. A test writes a
 * template, creates extensions or devices, then calls GetFile with a request path and client
 * address, comparing refusals as whole result tuples. Changes saved after a host has built its
 * index are picked up later, so those tests poll with WaitFor before checking. Every started host
 * is kept in a list and stopped in Dispose before the base cleanup runs.
 */
using System.Text;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Provisioning;
using _BRIVOLIA.SBC.Autofac;
using Autofac;
using Backend.Tests.Part030;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuareZa;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using SOLLAVEX.Configuration.Templates.Autofac;
using Xunit;

namespace Backend.Tests.Part050;

/// <summary>
/// Provisioning files served as the management console (067) serves them: a host built with
/// UsePhoneSystemHost, the modules the console registers for it (templates, SBC, mail, sign-in)
/// and ManagementConsoleModule's registration of Provisioning as the single IProvisioning. Template
/// files, objects and parameters come from the template tests' base (030) and are removed after.
/// </summary>
public sealed class ProvisioningTests : TemplatesTestBase
{
    /// <summary>
    /// Every host StartHost builds, so Dispose can stop each one.
    /// </summary>
    readonly List<IHost> hosts = new();

    IHost StartHost()
    {
        // Walks up from the test binary folder until a 058_ExtensionUtils folder exists beside it,
        // to find the ini file copied below; if none exists, dir ends as null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        // The ini is copied into the app-data bin folder, overwriting any earlier copy, before the
        // host starts and reads it.
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        var host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "ProvisioningTests", LogFilename = "ProvisioningTests.log" }, builder =>
            {
                builder.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
                builder.RegisterModule<GraphAccessModule>();
                builder.RegisterModule<IntegrationGoogleModule>();
                builder.RegisterModule<SollavexMailModule>();
                builder.RegisterModule<TemplateModule>();
                builder.RegisterModule<SbcModule>();
                // SingleInstance is per host container, so within one host every resolve returns
                // the same Provisioning, while each new host gets its own.
                builder.RegisterType<Provisioning>().As<IProvisioning>().SingleInstance();
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient();
                services.AddGoogleAPISupport();
            })
            .Build();
        host.Start();
        hosts.Add(host);
        return host;
    }

    /// <summary>
    /// Starts a new host on every call, so two calls in one test would give two independent
    /// indexes.
    /// </summary>
    IProvisioning Provisioning() => StartHost().Services.GetRequiredService<IProvisioning>();

    /// <summary>
    /// Both the config file name and the body use placeholders; for a MAC of Tag + "m1" the served
    /// name is cfg{Tag}m1.xml, and the body holds the extension's auth id.
    /// </summary>
    string PhoneTemplate() => WriteTemplate("phones", $$"""
        <template>
          <header><name>{{Tag}} Phone</name><type>phone-template</type>
            <models><model ua="{{Tag}}UA">{{Tag}} Model</model></models>
            <timezoneParams param="tz"><option value="GMT0" id="36" zone="0:00">GMT</option></timezoneParams></header>
          <data><device><type>phone</type><deviceconfig filename="cfg%%mac_address%%.xml"><![CDATA[<user>%%extension_auth_id%%</user>]]></deviceconfig></device></data>
        </template>
        """);

    Extension Phone(string template, string number, string mac, string secret)
    {
        var ext = NewExtension(number);
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = ProvType.LocalLan;
        local.Secret = secret;
        // The MAC also names ProvisioningFilename, and ProvisioningFilename2 carries the model
        // name from the template.
        var pd = new PhoneDevice { MAC = mac, TemplateFilename = template, ProvisioningFilename = mac + ".cfg", ProvisioningFilename2 = Tag + " Model", Interface = "192.0.2.5" };
        // The device record is saved first; the extension then lists it and is saved itself.
        local.Save(pd);
        ext.PhoneDevices = [pd];
        ext.Save();
        return ext;
    }

    /// <summary>
    /// Reads the content as UTF-8 and disposes it; the reported Length must equal the text's UTF-8
    /// byte count.
    /// </summary>
    static string Text(ProvisioningContent content)
    {
        Assert.NotNull(content);
        using (content)
        {
            using var reader = new StreamReader(content.Data, Encoding.UTF8);
            var text = reader.ReadToEnd();
            Assert.Equal(content.Length, Encoding.UTF8.GetByteCount(text));
            return text;
        }
    }

    [Fact]
    public void Phone_file_is_served_under_its_secret_or_the_provisioning_folder_and_follows_a_changed_MAC()
    {
        var template = PhoneTemplate();
        var ext = Phone(template, Tag + "1", Tag + "m1", Tag + "sec1");
        var provisioning = Provisioning();

        // The secret folder matches case-insensitively: the path has SEC1 where the stored secret
        // ends in sec1.
        Assert.Equal($"<user>auth{ext.Number}</user>", Text(provisioning.GetFile($"/provisioning/{Tag}SEC1/cfg{Tag}m1.xml", "192.0.2.9").provisioningContent));
        // The short /p prefix with the provsecret folder also serves the file, and the file name
        // matches despite CFG and M1 in upper case.
        Assert.Equal($"<user>auth{ext.Number}</user>", Text(provisioning.GetFile($"/p/provsecret/CFG{Tag}M1.xml", "192.0.2.9").provisioningContent));
        // Expects two events for the extension after the two successful servings above.
        Assert.Equal(2, Events(10029, ext.Number).Length);

        // with secure provisioning the phone with a secret is served only under its secret
        SetParameter("USE_PROV_SECRET", "1");
        // With USE_PROV_SECRET at 1, the generic provsecret folder no longer serves a phone that
        // has a secret, and a wrong secret is refused as well.
        Assert.Equal((null, false, null), provisioning.GetFile($"/provisioning/provsecret/cfg{Tag}m1.xml", "192.0.2.9"));
        Assert.Equal((null, false, null), provisioning.GetFile($"/provisioning/wrong/cfg{Tag}m1.xml", "192.0.2.9"));

        // a new MAC re-indexes the extension: the old name is gone, the new one is served
        var stored = (Extension)Ps.GetDNByNumber(ext.Number);
        var pd = stored.PhoneDevices[0];
        pd.MAC = Tag + "m2";
        stored.PhoneDevices = [pd];
        stored.Save();
        // Re-indexing happens after Save, so the test waits for the new file name to appear.
        WaitFor(() => provisioning.GetProvisionFiles().ContainsKey($"cfg{Tag}m2.xml"));
        // The old name stays as a key, but with an empty list.
        Assert.Empty(provisioning.GetProvisionFiles()[$"cfg{Tag}m1.xml"]);
        Assert.Equal((null, false, null), provisioning.GetFile($"/provisioning/{Tag}sec1/cfg{Tag}m1.xml", "192.0.2.9"));
        Assert.Equal($"<user>auth{ext.Number}</user>", Text(provisioning.GetFile($"/provisioning/{Tag}sec1/cfg{Tag}m2.xml", "192.0.2.9").provisioningContent));

        // a deleted extension takes its files along
        Ps.GetDNByNumber(ext.Number).Delete();
        // After the extension is deleted, its file name remains a key with no entries.
        WaitFor(() => provisioning.GetProvisionFiles()[$"cfg{Tag}m2.xml"].Count == 0);
    }

    [Fact]
    public void Trusted_file_is_served_only_for_its_own_extension()
    {
        var template = PhoneTemplate();
        var provisioning = Provisioning();
        // added after the index was built: the insert notification indexes it
        var ext = Phone(template, Tag + "2", Tag + "m3", null);
        var other = NewExtension(Tag + "3");
        WaitFor(() => provisioning.GetProvisionFiles().ContainsKey($"cfg{Tag}m3.xml"));

        // GetFileTrusted takes the file name and the requesting extension number, and serves only
        // when the file belongs to that extension.
        Assert.Equal($"<user>auth{ext.Number}</user>", Text(provisioning.GetFileTrusted($"cfg{Tag}m3.xml", ext.Number, "192.0.2.9")));
        Assert.Null(provisioning.GetFileTrusted($"cfg{Tag}m3.xml", other.Number, "192.0.2.9"));
        // A single event is recorded for this file name across the two calls.
        Assert.Single(Events(30040, $"cfg{Tag}m3.xml"));
    }

    [Fact]
    public void Fxs_file_is_served_under_its_secret_and_refused_behind_an_SBC_with_no_address()
    {
        // FXS template with one line; its body writes a proxy line behind an SBC and a server line
        // otherwise.
        WriteTemplate("fxs", $$"""
            <template><header><name>{{Tag}} FXS</name><type>fxs-template</type>
              <models><model ua="{{Tag}}FX">{{Tag}} FXS 1</model></models>
              <enable_extension enable="yes" disable="no"/></header>
            <data><device><field name="NumberOfExtensions">1</field>
              <deviceconfig filename="fxs%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%
            {IF network=SBC}
            proxy=%%local_sbc_ip%%
            {ELSE}
            server=%%pbx_ip%%
            {ENDIF}]]></deviceconfig>
            </device></data></template>
            """);
        var host = StartHost();
        var repository = host.Services.GetRequiredService<IMultiaccountDeviceRepository>();
        var provisioning = host.Services.GetRequiredService<IProvisioning>();
        var device = new MultiaccountDevice
        {
            MacAddress = Tag + "fx", Name = "Base", Brand = Tag, Model = Tag + "FX", FxsLineCount = 1, FxsLines = [new() { Key = 1 }],
            Secret = Tag + "fsec", Provisioning = new() { Method = ProvType.LocalLan, LocalInterface = "192.0.2.5" },
        };
        // Clears any value stored under the device's upper-case MAC before the first save.
        SetParameter("MLTACC_" + device.MacAddress.ToUpperInvariant(), null);
        repository.Save(device);
        // Saving through the repository indexes the file at once, so no wait is needed here.
        Assert.True(provisioning.FxsFiles.ContainsKey($"fxs{Tag}fx.cfg"));

        Assert.Equal(new[] { $"mac={Tag}fx", "server=192.0.2.5" },
            Text(provisioning.GetFile($"/provisioning/{Tag}fsec/fxs{Tag}fx.cfg", "192.0.2.9").provisioningContent).ReplaceLineEndings("\n").Split('\n').Where(l => l.Length > 0));
        Assert.Single(Events(10029, Tag + "fx"));
        // a device with a secret is refused under another folder
        Assert.Equal((null, false, null), provisioning.GetFile($"/provisioning/wrong/fxs{Tag}fx.cfg", "192.0.2.9"));

        // a changed device is indexed again
        device.Provisioning = new() { Method = ProvType.SBC, SbcName = Tag + "-sbc" };
        device.Secret = Tag + "fsec2";
        repository.Save(device);
        // A changed secret shows up as a new key in FxsFiles once the device is indexed again.
        WaitFor(() => provisioning.FxsFiles.ContainsKey(Tag + "fsec2"));
        // Behind an SBC with no known address, the file is refused even under the right secret.
        Assert.Equal((null, false, null), provisioning.GetFile($"/provisioning/{Tag}fsec2/fxs{Tag}fx.cfg", "192.0.2.9"));
        Assert.Single(Events(30041, Tag + "-sbc"));

        Assert.True(repository.Remove(repository.Find(device.MacAddress)));
        // Removing the device drops both its file name key and its secret key.
        WaitFor(() => !provisioning.FxsFiles.ContainsKey($"fxs{Tag}fx.cfg") && !provisioning.FxsFiles.ContainsKey(Tag + "fsec2"));
    }

    [Fact]
    public void Static_file_is_served_from_the_interface_folder_under_a_known_folder_and_nothing_outside_it()
    {
        var ext = Phone(PhoneTemplate(), Tag + "4", Tag + "m4", Tag + "sec4");
        // Static files live under Data/Http/Interface of the instance app-data path; a second file
        // is written outside it to check that paths cannot climb out.
        var interfaceFolder = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface");
        WriteFile(Path.Combine(interfaceFolder, "provisioning", "provsecret", Tag + "fw.bin"), "firmware");
        WriteFile(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", Tag + "secret.txt"), "private");
        var provisioning = Provisioning();

        // a phone's secret as folder stands for the provisioning folder
        Assert.Equal("firmware", Text(provisioning.GetFile($"/provisioning/{Tag}sec4/{Tag}fw.bin", "192.0.2.9").provisioningContent));
        // The generic provsecret folder serves the same static file directly.
        Assert.Equal("firmware", Text(provisioning.GetFile($"/provisioning/provsecret/{Tag}fw.bin", "192.0.2.9").provisioningContent));
        Assert.Equal((null, true, null), provisioning.GetFile($"/provisioning/provsecret/{Tag}none.bin", "192.0.2.9"));
        // ../ segments that would leave the interface folder serve nothing, whether under the long
        // prefix or under /p.
        Assert.Equal((null, true, null), provisioning.GetFile($"/provisioning/../../{Tag}secret.txt", "192.0.2.9"));
        Assert.Equal((null, true, null), provisioning.GetFile($"/p/provsecret/../../../{Tag}secret.txt", "192.0.2.9"));
        // A path outside any known folder is not treated as provisioning at all.
        Assert.Equal((null, false, null), provisioning.GetFile($"/other/{Tag}fw.bin", "192.0.2.9"));
    }

    /// <summary>
    /// Hosts are stopped synchronously and disposed before the base cleanup runs.
    /// </summary>
    public override void Dispose()
    {
        foreach (var host in hosts)
        {
            host.StopAsync().GetAwaiter().GetResult();
            host.Dispose();
        }
        base.Dispose();
    }
}
