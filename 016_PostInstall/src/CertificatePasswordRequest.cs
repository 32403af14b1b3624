/*
 * Asks for the password of a PFX certificate and converts it into separate certificate and key
 * bytes. CheckBeforeRequest compares the extension of CertificateFilePath, ignoring case, with the
 * configured PFX extension and returns false for anything else, so other files never reach the
 * prompt. For pasted content this name is the faked inserted.pem or inserted.pfx set by
 * CertificatePathRequest.
 */
using _BRIVOLIACloudDBManager;
using PostInstall.DataProviders;
using System;
using System.IO;

namespace PostInstall
{
  internal sealed class CertificatePasswordRequest: RequestBase
  {
    IInstallConfig config;
    private readonly StringProvider passwordProvider;
    private ICertificateGenerator _certificateHelper;

    public CertificatePasswordRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, ICertificateGenerator certificateHelper)
      : base("CertificatePassword")
    {
      this.config = config;
      this._certificateHelper = certificateHelper;
      this.passwordProvider = dataProviderFactory.CreatePasswordProvider(Strings.Get("CERTIFICATE_PASSWORD_REQUEST"), Strings.Get("CERTIFICATE_PASSWORD_PROMPT"));
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      IsManualInputAllowed = settings.InstallFromConfig && !settings.InstallFromBackup;

      if (!string.Equals(Path.GetExtension(settings.CertificateSettings.CertificateFilePath), config.PfxFileExtension, StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }
      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
      return passwordProvider.RequestData(existingValue, value => ProcessResult(settings, value));
    }

    object ProcessResult(SetupSettings settings, string value)
    {
      // Certificate still holds the raw PFX bytes at this point; a null conversion result is taken
      // as a wrong password.
      var result = _certificateHelper.ConvertPfxToPem(settings.CertificateSettings.Certificate, value);
      if (result == null)
      {
        return new Repeat("INVALID_CERTIFICATE_PASSWORD");
      }
      // Both fields are replaced from the one PFX: the certificate part goes into Certificate and
      // the private key into CertificateKey, so no separate key file is needed afterwards.
      settings.CertificateSettings.Certificate = result.Certificate;
      settings.CertificateSettings.CertificateKey = result.Key;
      return true;
    }
  }
}
