/*
 * Builds the graph of setup questions that MenuTree walks and returns its root. The root asks for
 * web or console installation, resolves DNS names, then asks for the setup type, branching to
 * backup-file or config-path questions. Every path then reaches the licence request, then the
 * whole network subtree (addresses, NAT, domain name, certificate, local DNS, ports, domain
 * creation), and finally the mail, locale, operator, licence contact and reseller questions. The
 * graph is wired by MenuTreeHelper calls that append to the current leaves, so the order of
 * statements decides the order of questions.
 */
using PostInstall.DataProviders;
using Microsoft.Extensions.Logging;
using PostInstall.Services.BackupSettingsLoading;
using PostInstall.Services.BackupSettingsValidation;
using PostInstall.Services.DnsNamesChecking;
using PostInstall.Services.FqdnLicenseProviding;
using PostInstall.Services.PasswordGeneration;
using PostInstall.Services.PortFreeChecking;
using PostInstall.Services.ResellerName;
using IpUpdater;

namespace PostInstall;

public class MenuBuilder
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IInstallConfig _config;
    private readonly IErpService _erpService;
    private readonly IDnsNamesChecker _dnsNamesChecker;
    private readonly IResellerNameProvider _resellerNameProvider;
    private readonly IFqdnLicenseProvider _fqdnLicenseProvider;
    private readonly IIpService _ipService;
    private readonly ILogger<MenuBuilder> _logger;
    private readonly ICertificateGenerator _certificateHelper;
    private readonly IRestorer _restorer;
    private readonly IBackupSettingsLoader _backupSettingsLoader;
    private readonly IBackupSettingsValidator _backupSettingsValidator;
    private readonly IConsoleEditMode _consoleEditMode;
    private readonly IConsoleWrapper _console;
    private readonly PortHelper _portHelper;
    private readonly IPortFreeChecker _portFreeChecker;
    private readonly IBrowserStarter _browserStarter;
    private readonly IPasswordGenerationService _passwordGenerationService;
    /// <summary>
    /// Produces the domain-creation request from the callbacks given to BuildMenu, so each built
    /// graph gets an instance bound to that call's notifiers.
    /// </summary>
    private readonly Func<CreateFqdnOnErpConfig, CreateFqdnOnErp> _fqdnOnErpFactory;

    public MenuBuilder(
        IHttpClientFactory httpClientFactory,
        IInstallConfig config,
        IErpService erpService,
        IDnsNamesChecker dnsNamesChecker,
        IResellerNameProvider resellerNameProvider,
        IFqdnLicenseProvider fqdnLicenseProvider,
        IIpService ipService,
        ILogger<MenuBuilder> logger,
        ICertificateGenerator certificateHelper,
        IRestorer restorer,
        IBackupSettingsLoader backupSettingsLoader,
        IBackupSettingsValidator backupSettingsValidator,
        IConsoleEditMode consoleEditMode,
        IConsoleWrapper console,
        PortHelper portHelper,
        IPortFreeChecker portFreeChecker,
        IBrowserStarter browserStarter,
        IPasswordGenerationService passwordGenerationService,
        Func<CreateFqdnOnErpConfig, CreateFqdnOnErp> fqdnOnErpFactory)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _erpService = erpService;
        _dnsNamesChecker = dnsNamesChecker;
        _resellerNameProvider = resellerNameProvider;
        _fqdnLicenseProvider = fqdnLicenseProvider;
        _ipService = ipService;
        _logger = logger;
        _certificateHelper = certificateHelper;
        _restorer = restorer;
        _backupSettingsLoader = backupSettingsLoader;
        _backupSettingsValidator = backupSettingsValidator;
        _consoleEditMode = consoleEditMode;
        _console = console;
        _portHelper = portHelper;
        _portFreeChecker = portFreeChecker;
        _browserStarter = browserStarter;
        _passwordGenerationService = passwordGenerationService;
        _fqdnOnErpFactory = fqdnOnErpFactory;
    }

    /// <summary>
    /// Order of data requests is defined here.
    /// During the direct instalation user can return to the previous stage.
    /// Setup transitions must check answer's validity.
    /// </summary>
    public MenuNode BuildMenu(Action<CreateFqdnState>? stateChanged = null, Action<string?>? errorNotifier = null)
    {
        // A single factory is shared by every request in this graph, and all of them read through
        // the same console wrapper and edit mode.
        var dataProviderFactory = new DataProviderFactory() { ConsoleWrapper = _console, ConsoleEditMode = _consoleEditMode };

        // Root of the network subtree; it is wired completely here and attached after the licence
        // request later, and each chain below starts from it, so Then extends whatever its leaves
        // are at that moment.
        var publicIpNode = new MenuNode { Request = new IpSelectRequest(dataProviderFactory, _erpService, errorNotifier) };

        // Submenus returns publicIpNode, so Then hangs StaticOrDynamicIP after both leaves;
        // autodetected and manual addresses rejoin there through one shared transition.
        publicIpNode
            .Submenus(
                MenuTreeHelper.When(IpSelectType.Autodetected, new NopNode()),
                MenuTreeHelper.When(IpSelectType.Manually, new ManualIpRequest(dataProviderFactory, false))
            )
            .Then(new StaticOrDynamicIP(dataProviderFactory));

        // The only leaf is now StaticOrDynamicIP, so the local address is asked next; a null
        // answer takes the Nop branch, and Manually takes the manual-entry branch with the flag
        // set to true.
        publicIpNode
            .Then(new LocalIpRequest(dataProviderFactory, _ipService))
            .Submenus(
                MenuTreeHelper.When(null, new NopNode()),
                MenuTreeHelper.When(IpSelectType.Manually, new ManualIpRequest(dataProviderFactory, true))
            );

        // Nat attaches after both local-address leaves. A true answer to FqdnRequest asks for the
        // host name, domain group and suffix; false asks for the external name and certificate,
        // then a key path and its password only on false. HasLocalDns attaches after all three
        // leaves of those branches (DnsSuffix, key password, Nop), and a true answer adds an
        // internal name question.
        publicIpNode
            .Then(new NatRequest(dataProviderFactory))
            .Then(new FqdnRequest(dataProviderFactory))
            .Submenus(
                MenuTreeHelper.When(true, new FqdnNameRequest(dataProviderFactory, _config))
                    .Then(new DomainGroupRequest(dataProviderFactory, _erpService, errorNotifier))
                    .Then(new DnsSuffixRequest(dataProviderFactory, _erpService, errorNotifier)),
                MenuTreeHelper.When(false, new ExternalFqdnRequest(dataProviderFactory, _erpService))
                    .Then(new CertificatePathRequest(dataProviderFactory, _config))
                    .Then(new CertificatePasswordRequest(dataProviderFactory, _config, _certificateHelper))
                    .Submenus(
                        MenuTreeHelper.When(false, new CertificateKeyPathRequest(dataProviderFactory))
                            .Then(new CertificateKeyPasswordRequest(dataProviderFactory, _certificateHelper)),
                        MenuTreeHelper.When(true, new NopNode())
                    )
            )
            .Then(new HasLocalDnsRequest(dataProviderFactory))
            .Submenus(
                MenuTreeHelper.When(true, new InternalFqdnRequest(dataProviderFactory)), 
                MenuTreeHelper.When(false, new NopNode())
            );

        // The ports follow both HasLocalDns leaves; the last node, built by the factory, gets
        // stateChanged and errorNotifier and becomes the single leaf of this subtree.
        publicIpNode
            .Then(new HttpsPortRequest(dataProviderFactory, _config, _portHelper))
            .Then(new HttpPortRequest(dataProviderFactory, _config, _portHelper))
            .Then(new SipPortRequest(dataProviderFactory, _config, _portHelper))
            .Then(new TunnelPortRequest(dataProviderFactory, _config, _portHelper))
            .Then(_fqdnOnErpFactory(new CreateFqdnOnErpConfig(stateChanged, errorNotifier)));

        // About Setup menu tree entry point
        var rootMenuNode = new MenuNode { Request = new WebOrConsoleInstallationRequest(dataProviderFactory, _httpClientFactory, _logger, _browserStarter, _portFreeChecker, _ipService) };
        // menuEnteringPoint is the setup-type question; the chains below start from it, so each
        // one appends after the leaves of everything already wired beneath it.
        var menuEnteringPoint = rootMenuNode
            .Then(new ResolveDnsNames(_config, _dnsNamesChecker, errorNotifier))
            .Then(new InstallNewOrRestoreBackupRequest(dataProviderFactory, true));

        // Both backup branches end with BackupPasswordRequest, and the BackupFileRequest instances
        // differ only in their boolean argument. After this call the leaves are the two password
        // nodes and the config branch's Nop, so the licence chain below is attached to all three
        // before publicIpNode is hung after it.
        menuEnteringPoint.Submenus(
            MenuTreeHelper.Then(MenuTreeHelper.When(SetupType.BackupRestore, new BackupFileRequest(dataProviderFactory, _httpClientFactory, _backupSettingsValidator, _backupSettingsLoader, _restorer, true, _logger)), new BackupPasswordRequest(dataProviderFactory, _backupSettingsLoader, _restorer, _backupSettingsValidator, true, _logger)),
            MenuTreeHelper.When(SetupType.UseConfigFile, new SetupConfigPathRequest(dataProviderFactory, _httpClientFactory, _logger)).Submenus(
                MenuTreeHelper.Then(MenuTreeHelper.When(SetupType.BackupRestore, new BackupFileRequest(dataProviderFactory, _httpClientFactory, _backupSettingsValidator, _backupSettingsLoader, _restorer, false, _logger)), new BackupPasswordRequest(dataProviderFactory, _backupSettingsLoader, _restorer, _backupSettingsValidator, true, _logger)),
                MenuTreeHelper.When(SetupType.UseConfigFile, new NopNode())
            )
        );

        // Before license
        menuEnteringPoint
            .Then(new LicenseRequest(dataProviderFactory, _config, _fqdnLicenseProvider, _logger, errorNotifier))
            .Then(publicIpNode);

        // After license
        menuEnteringPoint
            .Then(new NumberOfDigitsInExtensionReqeust(dataProviderFactory))
            .Then(new MailServerTypeRequest(dataProviderFactory))
            .Then(new MailServerAddressRequest(dataProviderFactory))
            .Then(new MailServerReplyToRequest(dataProviderFactory))
            .Then(new MailServerUserNameRequest(dataProviderFactory))
            .Then(new MailServerPasswordRequest(dataProviderFactory))
            .Then(new MailServerEnableSslTlsRequest(dataProviderFactory))
            .Then(new LanguageRequest(dataProviderFactory))
            .Then(new ContinentRequest(dataProviderFactory))
            .Then(new CountryRequest(dataProviderFactory))
            .Then(new TimezonesRequest(dataProviderFactory))
            .Then(new OperatorExtensionRequest(dataProviderFactory, _passwordGenerationService))
            .Then(new OperatorNameRequest(dataProviderFactory, "OperatorFirstName"))
            .Then(new OperatorNameRequest(dataProviderFactory, "OperatorLastName"))
            .Then(new OperatorEmailRequest(dataProviderFactory))
            .Then(new VoicemailExtensionReqeust(dataProviderFactory))
            .Then(new PrompsetsRequest(dataProviderFactory, _erpService, _logger))
            .Then(new LicenseContactNameRequest(dataProviderFactory))
            .Then(new LicenseCompanyNameRequest(dataProviderFactory))
            .Then(new LicenseEmailRequest(dataProviderFactory))
            .Then(new LicensePhoneRequest(dataProviderFactory))
            .Then(new ResellerIdRequest(dataProviderFactory, _resellerNameProvider));

        // By the time the last chain is wired, the only leaf is the domain-creation node, so the
        // mail through reseller questions follow the network subtree; ResellerIdRequest is the
        // final node, where MenuTree stops. The returned root is the web-or-console question, not
        // menuEnteringPoint.
        return rootMenuNode;
    }
}
