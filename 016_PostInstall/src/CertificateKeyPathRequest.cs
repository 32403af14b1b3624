/*
 * Reads the certificate private key either from a file path or from PEM text pasted straight into
 * the prompt. Input containing a line break counts as pasted content and must contain one of the
 * known key headers anywhere in it. Any other input is a path whose first line must carry such a
 * header. The trimmed text as UTF-8, or the whole file, goes into CertificateKey, where
 * CertificateKeyPasswordRequest later looks for the encryption marker.
 */
using _BRIVOLIACloudDBManager;
using PostInstall.DataProviders;
using System.IO;
using System.Linq;
using System.Text;

namespace PostInstall
{
  internal sealed class CertificateKeyPathRequest : RequestBase
  {
    private readonly StringProvider stringProvider;
    public CertificateKeyPathRequest(IDataProviderFactory dataProviderFactory)
      : base("CertificateKey")
    {
      this.stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("SELECT_PATH_TO_KEY_PEM_FILE"), Strings.Get("CERTIFICATE_KEY_PROMPT"));
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      IsManualInputAllowed = settings.InstallFromConfig && !settings.InstallFromBackup;

      // A key already taken from the backup is kept, and the request returns null instead of
      // prompting.
      if (settings.CertificateSettings.CertificateKeyLoadedFromBackup)
      {
        return null;
      }

      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
      return this.stringProvider.RequestData(existingValue, path => ProcessResult(settings, path), Validate);
    }

    private static Repeat ProcessResult(SetupSettings settings, string path)
    {
      // Validation is repeated here as well as in the validator passed to the provider, so
      // ProcessResult only reads a file that passed the header check.
      Repeat repeat = Validate(path);

      if (repeat != null)
      {
        return repeat;
      }

      // Checks if read from path or directly inserted from stdin.
      if (CertificatePathRequest.IsPathContainFileContent(path))
      {
        settings.CertificateSettings.CertificateKey = Encoding.UTF8.GetBytes(path.Trim());
      }
      else
      {
        settings.CertificateSettings.CertificateKey = File.ReadAllBytes(path);
      }

      return null;
    }

    private static Repeat Validate(string path)
    {
      if (CertificatePathRequest.IsPathContainFileContent(path))
      {
        // Pasted text only has to contain a key header somewhere, whereas a file must have it on
        // its first line.
        if (!CertificateValidationHelper.CertificateKeyHeaders.Any(h => path.Contains(h)))
        {
          return new Repeat("INVALID_CERTIFICATE_FORMAT");
        }
      }
      else if (!CertificatePathRequest.FileHasHeader(path, CertificateValidationHelper.CertificateKeyHeaders))
      {
        return new Repeat("INVALID_CERTIFICATE_FORMAT");
      }

      return null;
    }
  }
}
