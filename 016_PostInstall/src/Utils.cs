/*
 * Setup helpers: they build the operator's password-reset link once a setup type is chosen and
 * locate the configuration folder under Bin for the current platform.
 */
using System.Runtime.InteropServices;
using ExtensionUtils.Passwords;
using GenericUtilsNet;

namespace PostInstall
{
    public static class Utils
    {
        public static string GetResetPasswordLink(this SetupSettings settings, string url, SetupExecutionResult setupResult)
        {
            // Returns an empty string when SetupType holds its default value or no operator
            // extension is set. Otherwise the extension, its email address, url and
            // setupResult.OperatorLastUpdated are passed to GenerateLink.
            if (settings.SetupType != default)
            {
                if (!string.IsNullOrEmpty(settings.SetupConfig?.ManagementConsoleWizardSettings?.OperatorExtension))
                {
                    return ResetPasswordLinkService.GenerateLink(settings.SetupConfig?.ManagementConsoleWizardSettings?.OperatorExtension,
                                                            settings.SetupConfig?.ManagementConsoleWizardSettings?.OperatorExtensionEmailAddress,
                                                            url,
                                                            setupResult.OperatorLastUpdated);
                }
            }

            return string.Empty;
        }


        public static string NginxConfigFolder
        {
            get
            {
                // On Linux the folder sits under the application data path, and elsewhere under
                // InstallationPath, which can be reassigned before this is read.
                return Path.Combine(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                                    PathUtils.GetAppDataPath() : InstallationPath, "Bin", "nginx", "conf"!);
            }
        }

        public static string InstallationPath { get; set; } = "/usr/lib/3cxpbx";
    }
}
