/*
 * Final installation outcome returned to the wizard. It holds the success flag, the management
 * console addresses and login details, the public address and domain name, the licence key and
 * activation state, or an error message.
 */
namespace PbxWebConfigTool
{
    public sealed class PbxInstallationResult
    {
        public bool Success { get; set; }

        public bool ServerProcessSetupOperation { get; set; }

        public string? ManagementConsoleHttpsUrl { get; set; }

        public string? UserName { get; set; }

        public string? ChangePasswordLink { get; set; }

        public string? ManagementConsoleIpUrl { get; set; }

        public string? HostnameOrFullFqdn { get; set; }

        public string? PublicIp { get; set; }

        public string? Fqdn { get; set; }

        public string? LicenseKey { get; set; }

        public string? ErrorMessage { get; set; }

        public bool LicenseActivated { get; set; }

        public string? ActivationEmail { get; set; }
    }
}
