/*
 * Asks for the password of an encrypted PEM private key and replaces the stored key with its
 * decrypted form. CheckBeforeRequest decodes CertificateKey as UTF-8 and returns false, skipping
 * the prompt, unless the text contains the PEM header Proc-Type: 4,ENCRYPTED. ProcessResult hands
 * the key and the password to the certificate generator and repeats with
 * INVALID_CERTIFICATE_PASSWORD on a null result. Otherwise it stores the returned key.
 */
using PostInstall.DataProviders;
using System.Text;

namespace PostInstall
{
  sealed class CertificateKeyPasswordRequest : RequestBase
  {
    private readonly StringProvider passwordProvider;
    private ICertificateGenerator _certificateHelper;

    public CertificateKeyPasswordRequest(IDataProviderFactory dataProviderFactory, ICertificateGenerator certificateHelper)
      : base("CertificateKeyPasswordRequest")
    {
      _certificateHelper = certificateHelper;
      this.passwordProvider = dataProviderFactory.CreatePasswordProvider(Strings.Get("CERT_KEY_PATH_DESC"), Strings.Get("CERT_KEY_PATH_QUESTION"));
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      // The same rule is set by every certificate request: manual input only for a config-driven
      // install that is not a backup restore.
      IsManualInputAllowed = settings.InstallFromConfig && !settings.InstallFromBackup;

      bool keyEncrypted = Encoding.UTF8.GetString(settings.CertificateSettings.CertificateKey).Contains("Proc-Type: 4,ENCRYPTED");

      // If key is NOT encrypted, we don't need to ask for the password
      if (!keyEncrypted)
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
      // Attempt to decrypt the key
      var privateKey = _certificateHelper.DecryptPemCertificateKey(settings.CertificateSettings.CertificateKey, value);

      if (privateKey == null)
      {
        return new Repeat("INVALID_CERTIFICATE_PASSWORD");
      }

      // From here on CertificateKey holds the key returned by the generator rather than the bytes
      // read from the file or the prompt.
      settings.CertificateSettings.CertificateKey = privateKey;
      return true;
    }
  }
}
