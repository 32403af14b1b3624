/*
 * Builds the initial SetupSettings for an install run from command-line options and values in
 * IInstallConfig. GetSetupSettings fills in a missing mode and missing paths, taking the paths
 * from GetDefaultAppBinAndAppData. On Windows that method also overwrites the shared
 * Utils.InstallationPath from the codebase location. The options are then copied into a new
 * SetupSettings, and the private SetupSettings derives the report path, certificate issuer and
 * backend URLs. The DNS helper and web flag are set last, so they override whatever was copied
 * before.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Globalization;
using System.Runtime.InteropServices;
using Utils = PostInstall.Utils;

namespace PostInstall
{
    public class SettingsConstructor
    {
        private IInstallConfig _iInstallConfig;
        private ILogger<SettingsConstructor> _logger;

        public SettingsConstructor(IInstallConfig config, ILogger<SettingsConstructor> logger)
        {
            _iInstallConfig = config;
            _logger = logger;
        }

        /// <summary>
        /// AppBin is whatever Utils.InstallationPath holds after this call, so on non-Windows
        /// platforms it is the value already stored there.
        /// </summary>
        public AppBinAndData GetDefaultAppBinAndAppData(string codebase)
        {
            _logger.LogInformation("GetDefaultAppBinAndAppData, codebase = `{Path}`", codebase);

            // Falls back to the raw string when it cannot be parsed as a URI; otherwise the URI
            // path is used with escapes such as %20 decoded.
            string appPath = codebase;
            try
            {
                var uri = new UriBuilder(codebase);
                appPath = Uri.UnescapeDataString(uri.Path);
            }
            catch (UriFormatException)
            {
                _logger.LogInformation("Can't parse codeBase as uri");
            }

            _logger.LogInformation("appPath = `{Path}`", appPath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Goes two directory levels up from the executable, so .../App/Bin/x.dll gives
                // .../App. This writes a shared static that every other reader of
                // Utils.InstallationPath sees.
                Utils.InstallationPath = Path.GetDirectoryName(Path.GetDirectoryName(appPath));
            }

            var settings = new AppBinAndData();
            settings.AppBin = Utils.InstallationPath;
            settings.AppData = GenericUtilsNet.PathUtils.GetAppDataPath();

            _logger.LogInformation("appBin = `{Path}`", settings.AppBin);

            return settings;
        }

        public SetupSettings GetSetupSettings(string codeBase, CommandLineArguments options, bool webVersion)
        {
            _logger.LogInformation("GetSetupSettings: codeBase = `{Value}`", codeBase);
            _logger.LogInformation("GetSetupSettings: options = `{Value}`", JsonConvert.SerializeObject(options, Formatting.Indented));

            // No mode given means a single, non-multi-instance install.
            if (string.IsNullOrEmpty(options.InstallationMode))
            {
                options.InstallationMode = "SINGLE";
                options.Multiinstance = false;
            }

            // Called even when both paths are supplied, so the Windows update of
            // Utils.InstallationPath always happens.
            var defaults = GetDefaultAppBinAndAppData(codeBase);

            if (string.IsNullOrEmpty(options.AppData))
            {
                options.AppData = defaults.AppData;
            }

            if (string.IsNullOrEmpty(options.AppBin))
            {
                options.AppBin = defaults.AppBin;
            }

            var settings = new SetupSettings()
            {
                SetupConfig = new SetupConfig()
            };
            // Must run before SetupSettings, which trims AppBin and AppData and builds paths from
            // them.
            options.MoveToSetupSettings(settings);

            SetupSettings(settings);

            // Never create dns helper.
            settings.NetworkSettings.EnableDnsHelper = false;

            settings.WebConfigTool = webVersion;

            return settings;

        }

        /// <summary>
        /// AppBin and AppData must be non-null here, since both are trimmed.
        /// </summary>
        private void SetupSettings(SetupSettings settings)
        {
            settings.AppBin = settings.AppBin.Trim();
            settings.AppData = settings.AppData.Trim();

            // The report folder is AppData, then the instance name, then the configured reports
            // subpath.
            settings.PhoneSystemConfiguration.ReportsDirectoryPath = Path.Combine(settings.AppData, _iInstallConfig.InstanceName, _iInstallConfig.ReportsDirectoryPath);
            settings.CertificateSettings.CertificateIssuer = CertificateIssuer.SollavexCertificate;

            var address = $"{_iInstallConfig.LocalHost}:{_iInstallConfig.DefaultHttpPort.ToString(CultureInfo.InvariantCulture)}";
            var backendUrl = "http://" + address;

            // On Linux the listen list holds a Unix domain socket first and the HTTP URL second,
            // joined by a semicolon; elsewhere it holds only the HTTP URL.
            settings.NetworkSettings.BackendServerListenUrls = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "http://unix:/var/run/phonesystem/management_console01.socket;" + backendUrl
                : backendUrl;

            // On Linux the server URL is the socket alone; elsewhere it is host:port without a
            // scheme.
            settings.NetworkSettings.BackendServerUrl = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "unix:/var/run/phonesystem/management_console01.socket"
                : address;

        }

        public class AppBinAndData
        {
            public string AppBin { get; set; }
            public string AppData { get; set; }
        }
    }
}
