/*
 * Declares the service contracts the template layer exposes through dependency injection, plus two
 * delegates. ITemplatesFactory combines the provider, phone, gateway, FXS, messaging and plugin
 * contracts into one interface, adding reboot, folder and reprovisioning members. ITemplateFolders
 * is the link VoipProviders depends on. It calls back when a subfolder changes, and it turns each
 * file in a subfolder into a template through a TemplatesFactory<T> the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>
/// Implemented by VoipProviders, whose Providers returns the cached, name-sorted list; the lookup
/// extensions in VoipProvidersExtensions all build on this one member.
/// </summary>
public interface IVoipProviders
{
    public IEnumerable<VoipProviderTemplate> Providers { get; }
}

public interface IPhoneTemplates
{
    public PhoneTemplate? GetTemplateFor(RegistrarRecord registrar, 
        Extension ext, out PhoneDevice? device);

    public IEnumerable<PhoneTemplate> TemplateFiles { get; }
    public IEnumerable<PhoneTemplate> Phones { get; }
}

public interface IGatewayTemplates
{
    public IEnumerable<GatewayTemplate> Gateways { get; }
    public IImmutableDictionary<string, GatewayTemplate[]> GatewaysByBrand { get; }
}

public interface IFxsTemplates
{
    public IEnumerable<FxsTemplate> Fxs { get; }
    public IImmutableDictionary<string, FxsTemplate[]> FxsByBrand { get; }
    public bool IsFxsUserAgentAllowed(FxsTemplate fxsTemplate, string model);
    public FxsTemplate? GetFxsTemplate(string brand, string model);
}

public interface IMessagingTemplates
{
    public IEnumerable<MessagingTemplate> MessageTemplates { get; }
    public IImmutableDictionary<string, MessagingTemplate[]> MessageTemplatesByCountry { get; }
}

public interface ITemplatesFactory : IVoipProviders, IPhoneTemplates, IGatewayTemplates, IFxsTemplates,
    IMessagingTemplates, IPluginManager
{
    void SendReboot(PhoneTemplate pt, RegistrarRecord reg, LocalPhoneDevice lpd, IPhoneSystem phoneSystem);
    string TemplateFolder { get; }
    void Reprovision(Extension ext, Func<string, bool> provisionNeeded);
}

public interface IGatewayParameterStore
{
    bool TryGetValue(string name, out MyGatewayParameter gatewayParameter);
    /// <summary>
    /// NotNullWhen(true) tells the compiler the out value is non-null whenever the method returns
    /// true.
    /// </summary>
    bool TryGetNativeParameter(int id, [NotNullWhen(true)] out GatewayParameter? gatewayParameter);
    bool TryGetNativeParameterValue(int id, [NotNullWhen(true)] out GatewayParameterValue? gatewayParameterValue);
}

public interface IProvisioningWriter
{
    byte[] Generate3cxProvContent(IPluginManager _pluginManager, Extension ext,
        ProvisionVersion provisionVersion, string? refreshToken = null);

    byte[] GetProvisioningContent(Extension ext, PhoneDevice d, PhoneTemplate t, int fileIndex,
        FileFormat fileFormat, string ip);
}

public interface IMultiaccountDeviceRepository : IDisposable
{
    IEnumerable<MultiaccountDevice> GetAll();
    MultiaccountDevice? Find(string macAddress);
    bool Remove(MultiaccountDevice device);
    bool Remove(string macAddress, IOMSnapshot? deleter = null);
    void Save(MultiaccountDevice device);

    event EventHandler<MultiaccountDeviceNotificationEventArgs> Updated;
    event EventHandler<MultiaccountDeviceNotificationEventArgs> Deleted;
}

public interface IPluginManager
{
    IList<Plugin> GetPlugins();
    void RefreshPlugins();
    string GetVersionFor(string file);
}

public interface IRpsService
{
    bool CheckRpsAccessKey(Extension ext, string key);

    Task<string> Register((string, string, string, string) pd, Extension ext, bool save = true,
        bool reportFailure = true);

    Task ReRegister(Extension ext, IPhoneTemplates phoneTemplates, bool useLocalRps);
    Task Unregister(string vendor, string mac);
    bool CheckRpsAccessKey(MultiaccountDevice device, string key);
    Task<bool> Register(MultiaccountDevice device);
}

public interface ITemplateFolders
{
    /// <summary>
    /// To unsubscribe, pass the same subfolder name and Action. VoipProviders passes the same
    /// method group in both calls, and delegates made from it compare equal.
    /// </summary>
    void SubscribeToSubfolderChanges(string subfolder, Action action);
    void UnsubscribeToSubfolderChanges(string subfolder, Action action);

    /// <summary>
    /// The factory may return null for files it rejects; VoipProviders drops those with OfType
    /// before using the results.
    /// </summary>
    IEnumerable<T> EnumerateFiles<T>(string subfolder, TemplatesFactory<T> templateFactory)
        where T : class;

    public event AnyFolderChangeEventHandler AnyFolderChange;
}

/// <summary>
/// Parameter order is phone system, parameter store, folder, file name, custom flag.
/// VoipProviders.TemplateFactory matches this order and opens the folder combined with the file
/// name.
/// </summary>
public delegate T TemplatesFactory<T>(IPhoneSystem ps, IGatewayParameterStore parameters,
    string folder, string filename, bool isCustom);

public delegate void AnyFolderChangeEventHandler(object sender, EventArgs e);
