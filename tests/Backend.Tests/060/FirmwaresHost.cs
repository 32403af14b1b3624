/*
 * Builds dependency injection hosts for firmware tests and undoes every change they make to the
 * shared phone system. The constructor points the provisioning parameters at a folder named by a
 * per-instance tag, remembering each original value, and writes a phone template whose model
 * carries the tag. Start can be called several times, and each call builds a separate host that
 * Dispose disposes. Phone saves an extension with one device tied to that template, and Reload
 * reads the device back from the phone system. Dispose tears down in order: hosts, created
 * objects, the template file and the provisioning folder, then the original parameter values.
 */
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Firmwares.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.SBC.Autofac;
using Autofac;
using Backend.Tests.Part030;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuareZa;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace Backend.Tests.Part060;

/// <summary>
/// The management console's container as its program (067) builds it for the firmware jobs:
/// UsePhoneSystemHost over the run's app data folder (sample ini), with the modules the
/// firmware module rests on (ExtensionUtils, mail, sign-in, SBC, templates) and FirmwaresModule.
/// Each test gets a host of its own, a provisioning folder of its own under the app data folder
/// (PROVISIONING_FOLDER_ROOT and PROVISIONING_FOLDER) and a phone template under its tag.
/// </summary>
public sealed class FirmwaresHost : IDisposable
{
    /// <summary>
    /// "t060" plus the first 8 hex digits of a new GUID; names the provisioning folder, the
    /// template file and the template's model.
    /// </summary>
    public readonly string Tag = "t060" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Every host built through Start, kept so Dispose can dispose them all.
    /// </summary>
    readonly List<IHost> hosts = new();
    /// <summary>
    /// Objects created through Phone, deleted in Dispose if they still exist.
    /// </summary>
    readonly List<OMObject> created = new();
    public readonly string TemplateName;

    public FirmwaresHost()
    {
        // Walks up from the build output folder to the ancestor that contains the
        // 058_ExtensionUtils folder with the sample ini.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        // Each provisioning parameter goes through SetParameter, so its previous value is restored
        // in Dispose.
        SetParameter("PROVISIONING_FOLDER_ROOT", Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning"));
        SetParameter("PROVISIONING_FOLDER", Tag);
        SetParameter("PROVISIONING_LINK_LOCAL", "http://pbx.test.local:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_LOCAL_SEC", "https://pbx.test.local:5001/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT", "http://pbx.test.example:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT_SEC", "https://pbx.test.example:5001/provisioning/");
        TemplateName = Tag + "-phones.xml";
        var template = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", TemplateName);
        Directory.CreateDirectory(Path.GetDirectoryName(template));
        // The template's model has the tag in its ua attribute and its text. The device config's
        // file name and body use the %%mac_address%% placeholder.
        File.WriteAllText(template, $"""
            <template>
              <header>
                <name>{Tag} Phone</name>
                <type>phone-template</type>
                <models><model ua="{Tag}UA">{Tag} Model</model></models>
              </header>
              <data><device><type>phone</type><deviceconfig filename="%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%]]></deviceconfig></device></data>
            </template>
            """);
    }

    public static IPhoneSystem Ps => PhoneSystem.Root;

    readonly Dictionary<string, string> savedParameters = new();

    void SetParameter(string name, string value)
    {
        // TryAdd keeps only the first saved value, so setting the same name twice still restores
        // the value from before this instance.
        savedParameters.TryAdd(name, Ps.GetParameterValue(name));
        Ps.SetParameter(name, value);
    }

    public string ProvisioningPath => Ps.GetProvisioningPath();

    /// <summary>A new host (fresh single instances: the catalogue is read when first resolved).</summary>
    public IServiceProvider Start()
    {
        // The host is built but not started; callers resolve services from it directly.
        var host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "FirmwaresTests", LogFilename = "FirmwaresTests.log" }, b =>
            {
                // A SystemLicence instance is registered as the single ILicenseService of the
                // host.
                b.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<IntegrationGoogleModule>();
                b.RegisterModule<SollavexMailModule>();
                b.RegisterModule<SbcModule>();
                b.RegisterModule<TemplateModule>();
                b.RegisterModule<FirmwaresModule>();
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient();
                services.AddGoogleAPISupport();
            })
            .Build();
        hosts.Add(host);
        return host.Services;
    }

    /// <summary>A saved extension with one phone of this test's template model.</summary>
    public (Extension, PhoneDevice) Phone(string mac)
    {
        // The extension number is "60" plus seven random digits.
        var ext = Ps.GetTenant().CreateExtension("60" + Random.Shared.Next(1000000, 9999999));
        var local = LocalPhoneDevice.CreatePhoneDevice();
        // ProvisioningFilename2 matches the model text in the template, which ties the device to
        // the template's model.
        var pd = new PhoneDevice { MAC = mac, TemplateFilename = TemplateName, ProvisioningFilename2 = Tag + " Model", Interface = "192.0.2.5" };
        // The device is saved through the local phone device before it is attached to the
        // extension and the extension is saved.
        local.Save(pd);
        ext.PhoneDevices = [pd];
        ext.Save();
        created.Add(ext);
        return (ext, pd);
    }

    /// <summary>
    /// Reads the extension back from the phone system and returns its first phone device, as stored
    /// now.
    /// </summary>
    public static PhoneDevice Reload(Extension ext) => ((Extension)Ps.GetDNByNumber(ext.Number)).PhoneDevices[0];

    public void Dispose()
    {
        // Hosts are disposed before any data they might use is deleted.
        hosts.ForEach(h => h.Dispose());
        // Only objects still found by ID are deleted, so a test may already have removed its own.
        foreach (var o in created.Where(o => Ps.GetByID<OMObject>(o.ID) != null))
            o.Delete();
        File.Delete(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", TemplateName));
        // The folder is removed while this instance's provisioning parameters are still set, since
        // ProvisioningPath is read from the phone system at that moment.
        if (Directory.Exists(ProvisioningPath))
            Directory.Delete(ProvisioningPath, true);
        // Puts each parameter back as it was before the constructor ran, or deletes it if it had
        // no value.
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) Ps.DeleteParameter(name);
            else Ps.SetParameter(name, value);
        }
    }
}
