/*
 * Implements the certificate generator contract without touching files, nginx or the network.
 * Conversions return nulls or empty arrays, removal and renewal do nothing, and saving always
 * reports success. Domain creation reports the Completed step at 100 and returns a success with
 * fixed request values. Waiting for certificates sets a fixed web meeting domain in the settings
 * and returns a fixed created domain with empty certificate and key bytes.
 */
using IpUpdater;

namespace PostInstall.Development.Services;

using System;

internal sealed class FakeCertificateGenerator : ICertificateGenerator
{
    public CertificateAndKey ConvertPfxToPem(byte[] pfxBytes, string password) =>
        new(Key: null, Certificate: null);

    public byte[] DecryptPemCertificateKey(
        byte[] pemCertificateKey,
        string password) =>
        Array.Empty<byte>();

    public void RemoveNginxRegistration(
        string fullNginxConfigFilePath,
        string fullCertificatePath,
        string fullCertificateKeyPath,
        string fqdn)
    {
    }

    public void RenewCertificates(string appBin, string nginxConfigFolder)
    {}

    public bool SaveCertificates(SetupSettings settings) => true;

    public SendCreateFqdnResult SendCreateFqdnReqeust(
        SetupSettings settings, 
        Action<string, TimeSpan> errorCallback, 
        Action retryCallback,
        Action<CreateFqdnState>? stateChanged = null, 
        Action<string>? errorNotifier = null)
    {
        // Invoked before returning, so a caller that tracks progress sees completion at once; a
        // null callback is skipped.
        stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.Completed, 100));

        return new SendCreateFqdnResult.Success(new PostCreateFqdnResponse
        {
            RequestId = 3242452,
            RequestKey = "zddsf#$@@@dsd",
            TotalTimeFQDN = 100,
            ExpectingTimeFQDN = 200,
            ClientCheckStatusIntervalInSeconds = 10,
        });
    }

    public FqdnCreationResult WaitCertificates(SetupSettings settings, PostCreateFqdnResponse parameters, Action<CreateFqdnState>? stateChanged = null, Action<string>? errorNotifier = null)
    {
        // The settings object is changed in place, so later steps that read it see this web
        // meeting domain.
        settings.NetworkSettings.WebmeetingFqdn = "no01webmeeting.pbx.example";
        return new FqdnCreationResult(
            webmeteenigFqdn: "no01test.pbx.example",
            certificateInPemFormat: Array.Empty<byte>(),
            certificateInDerFormat: Array.Empty<byte>(),
            regenerateCertificateExpiredInDays: 90
        );
    }
}
