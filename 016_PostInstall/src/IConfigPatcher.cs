/*
 * Contract for nginx configuration work: regenerating the config for an installed system,
 * preparing certificate folders, and patching a config with certificate paths, domain, ports and
 * web folders, reporting success.
 */
namespace PostInstall;

public interface IConfigPatcher
{
    void RegenerateNginxConfigForInstalledPbx(SetupSettings setupSettings);

    void SetupCertificateFolders(SetupSettings settings);

    bool PatchNginxConfig(
        string fullCertificatePath, 
        string fullCertificateKeyPath, 
        string fqdn,
        string localLink,
        ushort httpPort,
        ushort httpsPort,
        string reportsDirectoryPath,
        string wwwRootPath,
        string myPhonePath);
}
