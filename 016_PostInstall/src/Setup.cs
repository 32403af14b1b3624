/*
 * Runs one pass of the post-install tool. It parses the command line first. If a maintenance flag
 * is set, it does only that action (regenerate the nginx config, renew certificates, or handle a
 * PBX update) and stops. Otherwise it loads an optional answers file, collects settings through
 * the menu, executes the setup and prints a summary. One SetupSettings object is read and filled
 * by each step in turn. Progress and error callbacks exist only when the answers file supplies a
 * ReportInstallationProgressUrl; they post JSON to that URL in the background. Any failure is
 * caught at the top, printed, and forwarded to the error callback when one exists.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using _BRIVOLIACloudDBManager;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace PostInstall
{
    /// <summary>
    /// Every collaborator comes in through the constructor and is stored unchanged. The class keeps
    /// no state of its own between calls apart from these references.
    /// </summary>
    public class Setup
    {
        ILogger<Setup> _logger;

        IHttpClientFactory _httpClientFactory;

        IConsoleWrapper console;

        IInstallConfig _config;

        ICertificateGenerator _certificateGenerator;

        IErpService _erpService;

        IConsoleEditMode _consoleEditMode;

        MenuTree _menuTree;

        MenuBuilder _menuBuilder;

        ISetupExecutor _setupExecutor;

        SettingsConstructor _settingsConstructor;

        IParametersParser _parametersParser;

        IBrowserStarter _browserStarter;

        Services.PasswordGeneration.IPasswordGenerationService _passwordGenerationService;

        PbxUpdate _pbxUpdate;

        private IConfigPatcher _configPatcher;

        public Setup(
            ILogger<Setup> logger,
            IHttpClientFactory httpClientFactory,
            IConsoleWrapper console,
            IInstallConfig config,
            ICertificateGenerator certificateHelper,
            IErpService erpService,
            IConsoleEditMode consoleEditMode,
            MenuTree menuTree,
            MenuBuilder menuBuilder,
            ISetupExecutor setupExecutor,
            SettingsConstructor settingsConstructor,
            IParametersParser parametersParser,
            IBrowserStarter browserStarter,
            Services.PasswordGeneration.IPasswordGenerationService passwordGenerationService,
            PbxUpdate pbxUpdate,
            IConfigPatcher configPatcher) 
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            this.console = console;
            _config = config;
            _certificateGenerator = certificateHelper;
            _erpService = erpService;
            _consoleEditMode = consoleEditMode;
            _menuTree = menuTree;
            _menuBuilder = menuBuilder;
            _setupExecutor = setupExecutor;
            _settingsConstructor = settingsConstructor;
            _parametersParser = parametersParser;
            _browserStarter = browserStarter;
            this._passwordGenerationService = passwordGenerationService;
            _pbxUpdate = pbxUpdate;
            _configPatcher = configPatcher;
        }

        /// <summary>
        /// Returns null when help was requested or parsing failed, after printing the right text.
        /// The caller treats null as "stop now", so no setup step runs in either case.
        /// </summary>
        private CommandLineArguments ParseOptions(string codebase, string[] args)
        {
            var optios = _parametersParser.Parse(args);

            if (optios.Help)
            {
                // The help text is formatted with the default bin and data folders derived from
                // the codebase path. This gives the user concrete paths instead of placeholders.
                SettingsConstructor.AppBinAndData AppBinAndAppData = _settingsConstructor.GetDefaultAppBinAndAppData(codebase);
                console.WriteLine(string.Format(Strings.Get("COMMAND_LINE_TOOL_HELP"), AppBinAndAppData.AppBin, AppBinAndAppData.AppData));
                return null;
            }

            if (!string.IsNullOrEmpty(optios.ParseError))
            {
                console.WriteLine(optios.ParseError);
                console.WriteLine(_parametersParser.GetHelp());
                return null;
            }

            return optios;
        }

        /// <summary>
        /// Has three outcomes. With no path or empty content, it returns an empty config and sets
        /// ManualInstallation. With a parsed file, it returns that file and sets the two config
        /// flags. An InvalidAnswerException is rethrown; any other failure falls back to an empty
        /// config.
        /// </summary>
        private SetupConfig GetSetupInfo(CommandLineArguments commandLineArguments, SetupSettings settings, ILogger<Setup> logger)
        {
            // The empty config always carries a non-null ManagementConsoleWizardSettings, because
            // PrintSummaryInformation reads OperatorExtensionEmailAddress from it without a null
            // check.
            SetupConfig create_empty() => new SetupConfig()
            {
                ManagementConsoleWizardSettings = new ManagementConsoleWizardSettings()
            };
            
            // The null-conditional lets a missing arguments object count the same as "no answers
            // file".
            string answerFilePath = commandLineArguments?.AnswersFilePath;
            if (string.IsNullOrEmpty(answerFilePath))
            {
                logger.LogInformation("No predifined answers file");
                settings.ManualInstallation = true;
                return create_empty();
            }

            try
            {
                string fileContent = SetupConfigPathRequest.LoadConfigFileContent(_httpClientFactory, answerFilePath, logger);
                if (string.IsNullOrEmpty(fileContent))
                {
                    settings.ManualInstallation = true;
                    return create_empty();
                }

                // Options may be null in the parsed file, in which case the logged count is null
                // rather than zero.
                var settingsConfigFromFile = SetupConfig.Deserialize(fileContent, false);
                logger.LogInformation("Deserialized predefined answers count = {Count}", settingsConfigFromFile.Options?.Length);
                // InstallFromConfig later decides whether an operator is generated.
                // PredifinedSetupConfig suppresses the final key wait on Windows so an unattended
                // run is not blocked.
                settings.InstallFromConfig = true;
                settings.PredifinedSetupConfig = true;
                return settingsConfigFromFile;
            }
            catch (InvalidAnswerException ex)
            {
                logger.LogInformation(ex, "Error in SetupConfig file");
                throw;
            }
            catch (Exception ex)
            {
                // Log error and continue, do not stop setup because of not valid or missing file
                logger.LogInformation(ex, "Error while deserializing predefined answers");
                // Unlike the two earlier empty returns, ManualInstallation is left unchanged here.
                return create_empty();
            }
        }

        private void OpenWebCleint(SetupSettings settings)
        {
            string fqdn = settings.NetworkSettings.HostsFileUpdated ?
                settings.NetworkSettings.FullExternalFqdn : settings.NetworkSettings.FullInternalFqdn;
            string url = $"https://{fqdn}:{settings.NetworkSettings.NginxHttpsPort}";

            _browserStarter.OpenBrowserAndNavigateTo(url);
        }

        private void PrintSummaryInformation(SetupSettings settings, SetupExecutionResult setupResult, IConsoleWrapper console)
        {
            _logger.LogInformation("PrintSummaryInformation started");

            WriteCompletedScreenMessage("");
            WriteCompletedScreenMessage("");

            if (!setupResult.LicenseActivated)
            {
                console.WriteHighlight(Strings.Get("LICENSE_KEY_IS_NOT_ACTIVATED"));
                WriteCompletedScreenMessage("");
            }

            WriteCompletedScreenMessage("");

            // Ports are formatted with the invariant culture, so the URL text does not depend on
            // the machine's regional settings.
            string consoleHttpsUrl = "https://" + settings.NetworkSettings.FullExternalFqdn + ":" + settings.NetworkSettings.NginxHttpsPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string consoleIpAddressUrl = "https://" + settings.NetworkSettings.PublicIp?.ToString() + ":" + settings.NetworkSettings.NginxHttpsPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string resetPasswordLink = Utils.GetResetPasswordLink(settings, consoleHttpsUrl, setupResult);
            string email = settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionEmailAddress;
            // If backup settings name a system owner, that username replaces the operator email as
            // the login shown.
            if (settings.BackupSettings?.SystemOwnerSettings != null)
            {
                email = settings.BackupSettings.SystemOwnerSettings.Username;
            }

            // A ManagementConsole setup shows login URLs by both FQDN and public IP. Every other
            // setup type shows the reset-password link instead.
            if (settings.SetupType == SetupType.ManagementConsole)
            {
                WriteCompletedScreenMessage(Strings.Get("LOGIN_TO_BRIVOLIA"));
                // The {{...}} placeholders are substituted with Replace before string.Format sees
                // the text, so Format's handling of doubled braces never applies to them.
                WriteCompletedScreenMessage(string.Format(Strings.Get("WEBCLIENT_LOGIN_URL_CONSOLE").Replace("{{ManagementConsoleHttpsUrl}}", consoleHttpsUrl).Replace("{{ManagementConsoleIpUrl}}", consoleIpAddressUrl)));
                WriteCompletedScreenMessage("");
                WriteCompletedScreenMessage(Strings.Get("USERNAME") + email);
            }
            else
            {
                WriteCompletedScreenMessage(Strings.Get("USERNAME") + email);
                WriteCompletedScreenMessage(Strings.Get("RESET_PASSWORD") + resetPasswordLink);
            }

            WriteCompletedScreenMessage("");
            WriteCompletedScreenMessage(Strings.Get("PUBLIC_IP") + settings.NetworkSettings.PublicIp?.ToString());
            WriteCompletedScreenMessage(string.Format(Strings.Get("FQDN_IS"), settings.NetworkSettings.FullExternalFqdn));
            WriteCompletedScreenMessage(Strings.Get("LICENSE_KEY_IS") + settings.LicenseKey);

            WriteCompletedScreenMessage("");

            _logger.LogInformation("PrintSummaryInformation completed");

            // Only interactive runs on Windows wait for a key, so the console window stays open
            // for reading. Runs driven by an answers file never wait.
            if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                && !settings.PredifinedSetupConfig)
            {
                //do not close console, show a message of what to do next
                console.ReadKey();
            }
        }

        /// <summary>
        /// Builds a JSON object with Code, Message, MessageParams and Error and posts it to url. A
        /// null state, as sent for errors, yields an empty Code and a null Message. No exception
        /// ever leaves this method.
        /// </summary>
        void PostInstallatonProgress<StepsEnum>(string url, SetupState<StepsEnum> state, string error)
        {
            try
            {
                var step = state?.Step.ToString() ?? string.Empty;

                string localizedStatus = null;
                if (state is CreatePbxState pbxState)
                {
                    // The localized status is looked up by the step's name in a per-state string
                    // table, so each step enum value needs a matching entry.
                    localizedStatus = Strings.Get("CREATE_PBX_STATUSES", step);
                    // The percent is scaled to a fraction and formatted as P2. For example, 42
                    // becomes 0.42 and is rendered "42.00 %" in the invariant culture.
                    if (pbxState.CurrentActionPercent != null)
                        localizedStatus += $" ({ (pbxState.CurrentActionPercent.Value / 100.0m).ToString("P2", System.Globalization.CultureInfo.InvariantCulture) })";
                }
                else if (state is CreateFqdnState)
                    localizedStatus = Strings.Get("CREATE_FQDN_STATUSES", step);

                object messageParams = state?.MessageParams;

                var installationProgress = new
                {
                    Code = step,
                    Message = localizedStatus,
                    MessageParams = messageParams,
                    Error = error
                };

                var progressJson = JsonConvert.SerializeObject(installationProgress, Formatting.Indented);

                _logger.LogInformation("Sending progress notification to PBX Express: {Data}", progressJson);

                // The post runs on a pool thread so reporting progress does not slow the
                // installation. Failures inside it are only logged.
                var informPbxExpressTask = Task.Run(async () => {
                    try
                    {
                        // A new client and content are created and disposed for every
                        // notification.
                        using (var client = _httpClientFactory.CreateClient())
                        using (var stringContent = new StringContent(progressJson, Encoding.UTF8, "application/json"))
                        {                        
                            var response = await client.PostAsync(url, stringContent);
                            _logger.LogInformation("PBX Express notified, response status = {Value}", response.StatusCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while sending installation progres notification to PBX Express");
                    }
                });

                // For errors, the caller waits up to two minutes for the post, because the run
                // ends right after. Wait returns false on timeout without throwing, and the post
                // may still be in flight.
                if (!string.IsNullOrEmpty(error))
                {
                    // In case of error we need to send error to PBX Express immediately because program will be stopped
                    informPbxExpressTask.Wait(TimeSpan.FromMinutes(2));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Can not inform PBX Express about installation progress");
            }
        }

        /// <summary>
        /// All three handler builders read settings.SetupConfig, so they must be called after
        /// GetSetupInfo has assigned it. A null return means no reporting. The returned lambda
        /// reads the URL from settings each time it is invoked.
        /// </summary>
        private Action<CreatePbxState> GetInstallationProgressHandler(SetupSettings settings)
        {
            if (settings.SetupConfig == null || string.IsNullOrEmpty(settings.SetupConfig.ReportInstallationProgressUrl))
            {
                _logger.LogInformation("ReportInstallationProgressUrl is not configured, do not inform PBX Express about installation progress");
                return null;
            }

            return (state) => PostInstallatonProgress<CreatePbxStep>(settings.SetupConfig.ReportInstallationProgressUrl, state, error: null);
        }

        private Action<CreateFqdnState> GetCertificateProgressHandler(SetupSettings settings)
        {
            if (settings.SetupConfig == null || string.IsNullOrEmpty(settings.SetupConfig.ReportInstallationProgressUrl))
            {
                _logger.LogInformation("ReportInstallationProgressUrl is not configured, do not inform PBX Express about certificate progress");
                return null;
            }

            return (state) => PostInstallatonProgress<CreateFqdnStep>(settings.SetupConfig.ReportInstallationProgressUrl, state, null);
        }

        private Action<string> GetErrorHandler(SetupSettings settings)
        {
            if (settings.SetupConfig == null || string.IsNullOrEmpty(settings.SetupConfig.ReportInstallationProgressUrl))
            {
                _logger.LogInformation("ReportInstallationProgressUrl is not configured, do not inform PBX Express about errors");
                return null;
            }

            // The error handler passes a null state, so the posted Code is empty and only Error
            // carries information.
            return (errorMessage) => PostInstallatonProgress<CreatePbxStep>(settings.SetupConfig.ReportInstallationProgressUrl, null, errorMessage);
        }

        /// <summary>
        /// An operator is generated for interactive runs, and also when the answers file lists no
        /// extensions. For example, an Extensions array of length 0 still triggers FillOperator.
        /// </summary>
        void FillOperatorIfNeeded(SetupSettings settings)
        {
            // We need to setup some operator
            if (!settings.InstallFromConfig || settings.SetupConfig.Extensions == null || settings.SetupConfig.Extensions.Length == 0)
            {
                settings.FillOperator(_passwordGenerationService);
            }
        }

        /// <summary>
        /// Main entry point. All work happens inside one try block, so any failure ends the run
        /// with a console dump instead of an unhandled exception.
        /// </summary>
        public void RequestSetupParametersAndExecute(string path, string[] commandLineArguments)
        {            
            // The handler is declared outside the try block so the catch can use it. It stays null
            // until after GetSetupInfo, so earlier failures are never posted.
            Action<string> errorHandler = null;
            try
            {
                // Localized strings must be loaded before ParseOptions, because the help text
                // comes from Strings.Get.
                Strings.LoadLocalizedStrings();

                var commandLineParameters = ParseOptions(path, commandLineArguments);

                if (commandLineParameters == null)
                    return;

                var settings = _settingsConstructor.GetSetupSettings(path, commandLineParameters, false);

                _logger.LogInformation("Starting PostInstall, version = {Value}", _config.ProductVersion);

                _logger.LogInformation("RuntimeInformation: FrameworkDescription = {FrameworkDescription}, OSDescription = {OSDescription} , ProcessArchitecture = {ProcessArchitecture}",
                    System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                    System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);

                _consoleEditMode.SwitchOffQuickEditConsoleMode();

                if (!commandLineParameters.NoLogo)
                {
                    Services.LogoPrinter.Print();
                }

                // The three maintenance flags are checked in this order, and the first one set
                // returns. If two flags are passed, only the earlier action runs.
                if(commandLineParameters.RegenerateNginxConfig)
                {
                    _logger.LogInformation("Only regenerate nginx config");
                    _configPatcher.RegenerateNginxConfigForInstalledPbx(settings);

                    return;
                }

                if (commandLineParameters.RenewCertificates)
                {
                    _logger.LogInformation("Only renew certificates");
                    _certificateGenerator.RenewCertificates(settings.AppBin, settings.AppData);

                    return;
                }

                if(commandLineParameters.PbxUpdate)
                {
                    _logger.LogInformation("Tool runned after PBX update");
                    _pbxUpdate.PbxUpdated(Utils.NginxConfigFolder);
                    return;
                }

                // Running configuration tools are stopped before the interactive setup starts.
                WebOrConsoleInstallationRequest.KillAllWebConfigTools(_logger);

                console.WriteLine(Strings.Get("START_MESSAGE"));
                                                                                               
                // SetupConfig is replaced here. The handler builders below depend on this
                // assignment having happened.
                settings.SetupConfig = GetSetupInfo(commandLineParameters, settings, _logger);

                _erpService.StartRequests(settings.ShouldRetryCallsToErp);
                errorHandler = GetErrorHandler(settings);
                // The menu receives its own certificate-progress and error handlers, separate from
                // those passed to ExecuteSetup.
                var menuToInstall = _menuBuilder.BuildMenu(GetCertificateProgressHandler(settings), GetErrorHandler(settings));

                // The menu fills settings from the user's choices or the answers file, and may set
                // SetupCancelled.
                _menuTree.GetInstallationSettings(menuToInstall, settings);
                FillOperatorIfNeeded(settings);
                console.WriteLine();

                _logger.Debug(Strings.Get("SETUP_SETTINGS") + " {0}", settings);

                // A cancelled setup returns here, before anything is installed or printed.
                if (settings.SetupCancelled)
                {
                    _logger.LogWarning("Setup is cancelled");
                    return;
                }

                _logger.LogInformation("Setup parameters collected, starting setup.");
                var setupResult = _setupExecutor.ExecuteSetup(settings, GetInstallationProgressHandler(settings), GetErrorHandler(settings));

                WriteCompletedScreenMessage("");
                WriteCompletedScreenMessage(Strings.Get("SETUP_COMPLETED"));

                PrintSummaryInformation(settings, setupResult, this.console);

                // The browser is opened only on Windows.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    OpenWebCleint(settings);
                }

                _logger.LogInformation("RequestSetupParametersAndExecute completed");
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                this.console.WriteLine(ex.ToString());
                this.console.WriteLine("Loader exception");
                foreach (var le in ex.LoaderExceptions)
                {
                    this.console.WriteLine(le?.ToString());
                }
                _logger.LogInformation(ex, "Setup Error");
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Setup Error");
                this.console.WriteLine(ex.ToString());

                // When reporting is configured, the exception message is posted. Because it is an
                // error, this waits up to two minutes before the method returns.
                if (errorHandler != null)
                    errorHandler(ex.Message);
            }
        }

        /// <summary>
        /// Appends "\r\n" explicitly, so these lines end in CRLF on every platform.
        /// </summary>
        void WriteCompletedScreenMessage(string message = "")
        {
            console.Write(message + "\r\n");
        }       
    }

    class SetupException : Exception
    {
        public SetupException(string message)
            : base(message)
        {

        }

        public SetupException(string message, Exception InnerException)
            : base(message, InnerException)
        {

        }
    }

    /// <summary>
    /// Returned by ExecuteSetup. LicenseActivated decides whether the summary shows the
    /// not-activated warning, and the whole object is passed to GetResetPasswordLink.
    /// </summary>
    public class SetupExecutionResult
    {
        public bool LicenseActivated { get; set; }
        public string OperatorLastUpdated { get; set; }
    }
}
