/*
 * On Linux the firewall is set by the OS helper program the installer starts with all its ports
 * (/usr/sbin/BRIVOLIAPostInstall, see SetupExecutor.SetupFirewall); a rule asked for here is only
 * logged.
 */
using Microsoft.Extensions.Logging;

namespace PostInstall;

public class LinuxFirewall(ILogger<LinuxFirewall> logger) : IFirewall
{
    public void AddFirewallRule(ushort port, string name)
    {
        logger.LogInformation("Firewall rule `{Name}` for port {Port} is set by the OS firewall helper", name, port);
    }
}
