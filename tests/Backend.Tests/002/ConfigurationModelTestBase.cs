using _BRIVOLIA.SBC.Autofac;
using Autofac;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates.Autofac;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>
/// The configuration model joined as the management console joins it (its module with the template
/// and SBC modules it relies on), over the configuration stand-in and the app data folder of the
/// test run. Each test makes its own objects, parameters and files under a unique tag and removes them.
/// </summary>
public abstract class ConfigurationModelTestBase : IDisposable
{
    protected readonly string Tag = "t002" + Guid.NewGuid().ToString("N")[..8];
    protected readonly IPhoneSystem Ps = PhoneSystem.Root;
    protected readonly List<OMObject> Created = new();
    private readonly List<IContainer> containers = new();
    private readonly Dictionary<string, string> savedParameters = new();
    private readonly List<string> files = new();

    protected IContainer Start()
    {
        var builder = new ContainerBuilder();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<SbcModule>();
        builder.RegisterModule<TemplateModule>();
        builder.RegisterModule<ConfigurationModelModule>();
        var container = builder.Build();
        containers.Add(container);
        return container;
    }

    protected void SetParameter(string name, string value)
    {
        if (!savedParameters.ContainsKey(name))
            savedParameters[name] = Ps.GetParameterValue(name);
        if (value == null) Ps.DeleteParameter(name);
        else Ps.SetParameter(name, value);
    }

    /// <summary>Remembers a parameter that the code under test writes, to restore it afterwards.</summary>
    protected void Keep(string name) => SetParameter(name, Ps.GetParameterValue(name));

    protected string WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        files.Add(path);
        return path;
    }

    /// <summary>Writes a template into a subfolder of the template folder; returns its file name.</summary>
    protected string WriteTemplate(string subfolder, string xml)
    {
        var name = Tag + "-" + subfolder + ".xml";
        WriteFile(Path.Combine(Ps.GetTemplatesFolder(), subfolder, name), xml);
        return name;
    }

    protected T Save<T>(T o) where T : OMObject
    {
        o.Save();
        Created.Add(o);
        return o;
    }

    private readonly string prefix = Random.Shared.Next(100000, 999999).ToString();

    protected string Number(int n) => prefix + n;

    protected Extension NewExtension(string number, string email = null)
    {
        var ext = Ps.GetTenant().CreateExtension(number);
        ext.FirstName = "Ann";
        ext.LastName = "Lee";
        ext.EmailAddress = email;
        return Save(ext);
    }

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
        foreach (var o in Enumerable.Reverse(Created).Where(o => Ps.GetByID<OMObject>(o.ID) != null))
            o.Delete();
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) Ps.DeleteParameter(name);
            else Ps.SetParameter(name, value);
        }
    }
}
