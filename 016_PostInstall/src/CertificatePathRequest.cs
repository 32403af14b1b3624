/*
 * Asks for the server certificate as a file path or as pasted content, and stores its bytes with a
 * CustomUserCertificate issuer. Validate accepts any input with a line break as pasted content.
 * Otherwise it needs a configured certificate extension and, unless the file is PFX, a first line
 * containing BEGIN CERTIFICATE. SetPath then reads the file or decodes the pasted text, recording
 * a real or faked file name whose extension CertificatePasswordRequest uses to decide whether a
 * PFX password is needed.
 */
using _BRIVOLIACloudDBManager;
using PostInstall.DataProviders;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PostInstall
{
  internal sealed class CertificatePathRequest : RequestBase
  {
    private IInstallConfig config;
    private readonly StringProvider stringProvider;

    public CertificatePathRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config)
      : base("CertificatePath")
    {
      this.config = config;
      this.stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("SELECT_PATH_TO_CERTIFICATE"), Strings.Get("CERTIFICATE_PATH_PROMPT"));
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      IsManualInputAllowed = settings.InstallFromConfig && !settings.InstallFromBackup;

      // A certificate already taken from the backup is kept, and the prompt is skipped with null.
      if (settings.CertificateSettings.CertificateLoadedFromBackup)
      {
        return null;
      }

      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
      return stringProvider.RequestData(existingValue, path =>
      {
        // The provider also receives Validate as its validator; repeating the check here keeps
        // SetPath from reading a rejected path.
        Repeat repeat = Validate(path);
        if (repeat != null)
        {
          return repeat;
        }

        try
        {
          SetPath(settings, path);
        }
        catch (FormatException)
        {
          return new Repeat("INVALID_CERTIFICATE_FORMAT");
        }
        return null;
      }, Validate);
    }

    public static bool FileHasHeader(string fullFilePath, params string[] headersToCheck)
    {
      // A missing file and a read error both give false, so callers report
      // INVALID_CERTIFICATE_FORMAT for either.
      if (!File.Exists(fullFilePath))
      {
        return false;
      }

      string fileFirstLine;
      try
      {
        using (var f = File.OpenRead(fullFilePath))
        {
          using (var reader = new StreamReader(f))
          {
            // Only the first line is checked. ReadLine returns null for an empty file, and that
            // null is what CertificateHasHeader receives.
            fileFirstLine = reader.ReadLine();
          }
        }
      }
      catch (Exception)
      {
        return false;
      }

      return CertificateValidationHelper.CertificateHasHeader(fileFirstLine, headersToCheck);
    }

    public static bool IsPathContainFileContent(string path)
    {
      // A line break marks pasted content, because a single typed path holds none. For example, a
      // PEM block pasted over several lines gives true, while C:\cert.pem gives false.
      return !string.IsNullOrWhiteSpace(path)
        && path.Contains('\n');
    }

    private static void SetPath(SetupSettings settings, string path)
    {
      // Checks if read from path or directly inserted from stdin.
      if ( IsPathContainFileContent(path) )
      {
        // Fake an extension matching the inserted content.
        bool isPem = path.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase);
        // Pasted text with BEGIN CERTIFICATE is kept as PEM text. Anything else is treated as
        // base64 and decoded, and Convert.FromBase64String throws FormatException on input that is
        // not valid base64.
        var ext = isPem ? ".pem" : ".pfx";
        // Path.ChangeExtension yields inserted.pem or inserted.pfx, a name only its extension
        // matters for and that no file on disk needs to match.
        settings.CertificateSettings.CertificateFilePath = Path.ChangeExtension("inserted", ext);
        if (isPem)
        {
          settings.CertificateSettings.Certificate = Encoding.UTF8.GetBytes(path.Trim());
        }
        else
        {
          settings.CertificateSettings.Certificate = Convert.FromBase64String(path.Trim());
        }
      }
      else
      {
        settings.CertificateSettings.Certificate = File.ReadAllBytes(path);
        settings.CertificateSettings.CertificateFilePath = path;
      }
      
      settings.CertificateSettings.CertificateIssuer = CertificateIssuer.CustomUserCertificate;
    }

    private Repeat Validate(string path)
    {
      if (IsPathContainFileContent(path))
      {
        // Pasted content skips all checks here; its format is only decided later in SetPath.
        return null;
      }

      string extension = Path.GetExtension(path);
      if (!config.CertificateFileExtensions.Any(e => string.Equals(extension, e, StringComparison.OrdinalIgnoreCase)))
      {
        return new Repeat("INVALID_CERTIFICATE_FORMAT");
      }

      // A PFX file is binary, so only files with other extensions must begin with a BEGIN
      // CERTIFICATE line.
      if ( !string.Equals(extension, config.PfxFileExtension, StringComparison.OrdinalIgnoreCase) &&
          !FileHasHeader(path, "BEGIN CERTIFICATE")
      )
      {
        return new Repeat("INVALID_CERTIFICATE_FORMAT");
      }

      return null;
    }
  }
}
