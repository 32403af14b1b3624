/*
 * Holds what a setup backup carries: the version values, license key, DNS helper flag, FQDN and
 * certificate data, and the wizard and system owner settings.
 */
namespace PostInstall;

using System;

public class BackupSettings
{
    public Version Version { get; set; }
    public int CountriesVersion { get; set; }
    public string LicenseKey { get; set; }
    public bool? EnableDnsHelper { get; set; }
    public FqdnSettings FqdnSettings { get; set; }
    public Certificate Certificate { get; set; }
    public ManagementConsoleWizardSettings ManagementConsoleWizardSettings { get; set; }
    public SystemOwnerSettings SystemOwnerSettings { get; set; }
}
