/*
 * Contract for certificate work during setup: renewing, converting, decrypting and saving
 * certificates, removing an nginx registration, and creating a domain name in two steps.
 * SendCreateFqdnReqeust starts the creation and returns a result. Its success response is then
 * passed to WaitCertificates, which yields the created domain and the certificate bytes.
 */
using System;
using IpUpdater;

namespace PostInstall;

public interface ICertificateGenerator
{
    void RenewCertificates(string appBin, string nginxConfigFolder);

    CertificateAndKey ConvertPfxToPem(byte[] pfxBytes, string password); 

    byte[] DecryptPemCertificateKey(byte[] pemCertificateKey, string password);

    void RemoveNginxRegistration(
        string fullNginxConfigFilePath,
        string fullCertificatePath, 
        string fullCertificateKeyPath,
        string fqdn);

    bool SaveCertificates(SetupSettings settings);

    SendCreateFqdnResult SendCreateFqdnReqeust(
        SetupSettings settings, 
        Action<string, TimeSpan> errorCallback,
        Action retryCallback,
        Action<CreateFqdnState>? stateChanged = null, 
        Action<string>? errorNotifier = null);

    FqdnCreationResult WaitCertificates(
        SetupSettings settings, 
        PostCreateFqdnResponse parameters,
        Action<CreateFqdnState>? stateChanged = null,
        Action<string>? errorNotifier = null);
}
