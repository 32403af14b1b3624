/*
 * Wires the template layer into an Autofac container and undoes everything a test changes. The
 * constructor sets the provisioning links, folder, public IP, SIP port and version through
 * SetParameter, which keeps the first earlier value of each name. Start builds a new container on
 * every call. WriteFile, WriteTemplate, Save and NewExtension record the files and objects they
 * create. Dispose disposes the containers, deletes the files and objects, deletes event log
 * entries that mention Tag, and restores each saved parameter. SystemLicence adapts the License
 * over PhoneSystem.Root to ILicenseService.
 */
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.SBC.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using QuareZa;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;
using Xunit;

namespace Backend.Tests.Part030;

/// <summary>
/// The licence service the programs hand the template layer, over this system's licence
/// (QuareZa.License with the record stored in the configuration); the tests store none.
/// </summary>
internal sealed class SystemLicence : ILicenseService
{
    private readonly License license = new(PhoneSystem.Root);

    /// <summary>
    /// The licence is loaded once in the constructor. Start registers this class as a single
    /// instance, so each container loads it once.
    /// </summary>
    public SystemLicence() => license.LoadLicense();

    public string FacilityId => license.Response.FacilityId;
    public bool IsLicenseExpired => !license.IsValid;
    public bool IsProfessional => license.IsProfessional();
    public bool IsEnterprise => license.IsEnterprise();
    public ModuleInfo GetModuleInfo(ModuleId mod_id) => license.GetModuleInfo(mod_id);
    public int GetLicensedFeatureAmount(LicenseFeature licenseFeature) => license.GetLicensedFeatureAmount(licenseFeature);
    public bool IsFunctionalityEnabled(Functionality feat) => license.IsFunctionalityEnabled(feat);
}

/// <summary>
/// The template layer joined as its programs join it (TemplateModule with the mail, SBC and
/// sign-in modules it needs), over the configuration stand-in and the app data folder of the test
/// run. Each test writes its own template files and objects under a unique tag and removes them.
/// </summary>
public abstract class TemplatesTestBase : IDisposable
{
    /// <summary>
    /// The tag is "t030" plus eight hex characters of a new Guid. It is placed in file names,
    /// numbers and event arguments, and Dispose finds the test's events by it.
    /// </summary>
    protected readonly string Tag = "t030" + Guid.NewGuid().ToString("N")[..8];
    protected readonly IPhoneSystem Ps = PhoneSystem.Root;
    private readonly List<IContainer> containers = new();
    private readonly Dictionary<string, string> savedParameters = new();
    private readonly List<string> files = new();
    protected readonly List<OMObject> Created = new();

    protected static string DefaultRoot => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates");

    /// <summary>
    /// The path is computed on each access from PROVISIONING_FOLDER, so after the constructor it
    /// lies under "provsecret". A missing value becomes an empty segment.
    /// </summary>
    protected static string CustomRoot => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning",
        PhoneSystem.Root.GetParameterValue("PROVISIONING_FOLDER") ?? "", "CustomTemplates");

    protected TemplatesTestBase()
    {
        SetParameter("PROVISIONING_LINK_LOCAL", "http://192.0.2.1:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_LOCAL_SEC", "https://pbx.test.local:5001/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT", "http://pbx.test.example:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT_SEC", "https://pbx.test.example:5001/provisioning/");
        SetParameter("PROVISIONING_FOLDER", "provsecret");
        SetParameter("PBXPUBLICIP", "198.51.100.7");
        SetParameter("SIPPORT", "5060");
        SetParameter("VERSION", "20.0.1");
    }

    protected IContainer Start(Action<ContainerBuilder> more = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        services.AddGoogleAPISupport();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterType<SystemLicence>().As<ILicenseService>().SingleInstance();
        builder.RegisterModule<GraphAccessModule>();
        builder.RegisterModule<IntegrationGoogleModule>();
        builder.RegisterModule<SollavexMailModule>();
        builder.RegisterModule<SbcModule>();
        builder.RegisterModule<TemplateModule>();
        // The extra registrations run after the defaults. Under Autofac's last-registration-wins
        // rule they replace those defaults.
        more?.Invoke(builder);
        var container = builder.Build();
        containers.Add(container);
        return container;
    }

    protected void SetParameter(string name, string value)
    {
        // Only the first change of a name stores the earlier value, so Dispose restores the value
        // from before the test. A null earlier value is restored by deleting the parameter.
        if (!savedParameters.ContainsKey(name))
            savedParameters[name] = Ps.GetParameterValue(name);
        if (value == null) Ps.DeleteParameter(name);
        else Ps.SetParameter(name, value);
    }

    /// <summary>Writes a file that is removed after the test.</summary>
    protected string WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        files.Add(path);
        return path;
    }

    /// <summary>Writes a template file into a subfolder of the default (or custom) template folder; returns its name.</summary>
    protected string WriteTemplate(string subfolder, string xml, bool custom = false)
    {
        // The name depends only on the tag and subfolder, so a second template in the same
        // subfolder overwrites the first.
        var name = Tag + "-" + subfolder + ".xml";
        WriteFile(Path.Combine(custom ? CustomRoot : DefaultRoot, subfolder, name), xml);
        return name;
    }

    protected T Save<T>(T o) where T : OMObject
    {
        o.Save();
        Created.Add(o);
        return o;
    }

    protected Extension NewExtension(string number, string first = "Ann", string last = "Lee")
    {
        var ext = Ps.GetTenant().CreateExtension(number);
        ext.FirstName = first;
        ext.LastName = last;
        ext.AuthID = "auth" + number;
        ext.AuthPassword = "pw" + number;
        ext.VMPIN = "1234";
        return Save(ext);
    }

    protected EventLogEntry[] Events(int id, string arg) =>
        Ps.GetAll<EventLogEntry>().Where(e => e.EventId == id && e.Args.Contains(arg)).ToArray();

    protected static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    public virtual void Dispose()
    {
        containers.ForEach(c => c.Dispose());
        foreach (var file in files.Where(File.Exists))
            File.Delete(file);
        var ids = Created.Select(o => o.ID).ToHashSet();
        // Objects are deleted newest first, and any that are already gone are skipped.
        foreach (var o in Enumerable.Reverse(Created).Where(o => Ps.GetByID<OMObject>(o.ID) != null))
            o.Delete();
        // Every event with an argument containing Tag is deleted, including events the test never
        // queried.
        foreach (var e in Ps.GetAll<EventLogEntry>().Where(e => e.Args.Any(a => a?.Contains(Tag) == true)))
            e.Delete();
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) Ps.DeleteParameter(name);
            else Ps.SetParameter(name, value);
        }
    }
}
