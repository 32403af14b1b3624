/*
 * Runs the installer's steps for the web wizard: reads the answers of a session's setup config
 * through the wizard's menu (no console: the answers file alone), and creates the phone system in
 * the background, one run at a time, keeping the latest FQDN and installation states and the
 * result for the polling pages.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using PostInstall;

namespace PbxWebConfigTool;

public sealed class PbxSetupService(
    IErpService erpService,
    Func<MenuBuilder> menuBuilderFactory,
    Func<MenuTree> menuTreeFactory,
    Func<ISetupExecutor> setupExecutorFactory,
    ILogger<PbxSetupService> logger)
{
    private readonly object sync = new();
    private CreateFqdnState fqdnState = new(CreateFqdnStep.Initial);
    private CreatePbxState pbxState = new(CreatePbxStep.Initial);
    private Task? running;
    private PbxInstallationResult? result;

    /// <summary>The domain list of the online service; a refused or bad answer gives Failed with its message.</summary>
    public DomainSuffixesReult GetDomainNameSuffixes()
    {
        erpService.StartRequests(false);
        try
        {
            return DomainSuffixesReult.Successed(erpService.DnsSuffixes);
        }
        catch (AggregateException e)
        {
            logger.LogInformation(e, "Domain list not received");
            return DomainSuffixesReult.Failed(e.InnerException?.Message ?? e.Message);
        }
    }

    public CreateFqdnState GetFqdnAndCertificateGenerationState()
    {
        lock (sync) return fqdnState;
    }

    public CreatePbxState GetPbxCreationState()
    {
        lock (sync) return pbxState;
    }

    /// <summary>Null while no run has ended.</summary>
    public PbxInstallationResult? GetInstallationResult()
    {
        lock (sync) return result;
    }

    /// <summary>
    /// Takes the session's answers through the wizard's menu (host name, certificate, ports,
    /// licence, mail, operator...). Returns null when all were taken; a wrong answer throws
    /// InvalidAnswerException, with the question and the reason.
    /// </summary>
    public string? LoadSettingsFromSetupConfig(SetupSettings settings)
    {
        settings.InstallFromConfig = true;
        settings.ManualInstallation = false;
        erpService.StartRequests(false);
        var menu = menuBuilderFactory().BuildMenu(
            state => { lock (sync) fqdnState = state; },
            error => logger.LogInformation("Setup config: {Error}", error));
        menuTreeFactory().GetInstallationSettings(menu, settings);
        return settings.SetupCancelled ? "SETUP_CANCELLED" : null;
    }

    /// <summary>False when a run is already going on.</summary>
    public bool CreatePbx(SetupSettings settings)
    {
        lock (sync)
        {
            if (running is { IsCompleted: false })
            {
                return false;
            }

            result = null;
            pbxState = new CreatePbxState(CreatePbxStep.Initial);
            running = Task.Run(() => Run(settings));
            return true;
        }
    }

    private void Run(SetupSettings settings)
    {
        string? error = null;
        SetupExecutionResult? executionResult = null;
        try
        {
            executionResult = setupExecutorFactory().ExecuteSetup(
                settings,
                state => { lock (sync) pbxState = state; },
                message => error ??= message);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Creating the phone system failed");
            error ??= e.Message;
        }

        var https = settings.NetworkSettings.NginxHttpsPort.ToString(CultureInfo.InvariantCulture);
        var consoleUrl = "https://" + settings.NetworkSettings.FullExternalFqdn + ":" + https;
        var installation = new PbxInstallationResult
        {
            Success = executionResult != null && error == null,
            ErrorMessage = error,
            ManagementConsoleHttpsUrl = consoleUrl,
            ManagementConsoleIpUrl = "https://" + settings.NetworkSettings.PublicIp + ":" + https,
            UserName = settings.SetupConfig?.ManagementConsoleWizardSettings?.OperatorExtensionEmailAddress,
            ChangePasswordLink = executionResult == null ? null : settings.GetResetPasswordLink(consoleUrl, executionResult),
            HostnameOrFullFqdn = settings.NetworkSettings.FullExternalFqdn,
            PublicIp = settings.NetworkSettings.PublicIp?.ToString(),
            Fqdn = settings.NetworkSettings.ExternalFqdn,
            LicenseKey = settings.LicenseKey,
            LicenseActivated = executionResult?.LicenseActivated ?? false,
            ActivationEmail = settings.SetupConfig?.ManagementConsoleWizardSettings?.LicenseMail,
        };
        logger.LogInformation("Creating the phone system ended: success = {Success}, error = {Error}", installation.Success, error);
        lock (sync) result = installation;
    }
}
