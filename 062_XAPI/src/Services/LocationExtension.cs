/*
 * Converts backup storage locations between the stored LocationSettings and the API model
 * XLocationSettings, merges partial updates into a saved model, and validates a complete model.
 * Secrets travel in concealable wrappers: outgoing models may hide them, but every incoming path
 * first checks that no password or key is still concealed and throws ArgumentException if one is.
 * Validate checks the fields the chosen storage type needs, builds a minimal LocationSettings for
 * just that type, and has the factory's file system test the path within 30 seconds. Connection
 * failures become message keys in the model stack. The usual order is Patch, then Validate on the
 * merged model, then ToLocationSettings.
 */
using _BRIVOLIA.Filesystem;
using Microsoft.Extensions.Logging;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Services
{
    public static class LocationExtension
    {
        /// <summary>
        /// Each connection check stops after this time or when the caller's token fires, whichever
        /// comes first.
        /// </summary>
        private static readonly TimeSpan ValidateTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// These scheme texts are removed from an FTP path before checking that something remains
        /// and that it holds no blanks.
        /// </summary>
        private static readonly string[] SourceArray = new[] { "ftp://", "ftps://", "ftpes://" };

        public static XLocationSettings ToXapiLocationSettings(this LocationSettings loc, bool concealSecuredData)
        {
            return new XLocationSettings
            {
                FileSystemType = loc.FileSystemType,
                FtpPassword = ConcealedPassword.Create(loc.FtpPassword, concealSecuredData),
                FtpValidateCertificate = loc.FtpValidateCertificate,
                FtpPath = string.IsNullOrEmpty(loc.FtpPath) ? "ftp://" : loc.FtpPath,
                FtpUser = loc.FtpUser,
                GbJson = XConcealedDataFile.Create("*********.json", loc.GbJson, concealSecuredData),
                GbPath = loc.GbPath,
                SharePointPath = loc.SharePointPath,
                LocalPath = loc.LocalPath,
                NsDomain = loc.NsDomain,
                NsPassword = ConcealedPassword.Create(loc.NsPassword, concealSecuredData),
                NsPath = string.IsNullOrEmpty(loc.NsPath) ? "smb://" : loc.NsPath,
                NsUser = loc.NsUser,
                SftpPassword = ConcealedPassword.Create(loc.SftpPassword, concealSecuredData),
                SftpPath = string.IsNullOrEmpty(loc.SftpPath) ? "sftp://" : loc.SftpPath,
                SftpUser = loc.SftpUser,
                SftpPrivateKey = XConcealedDataFile.Create(loc.SftpPrivateKeyName, loc.SftpPrivateKey, concealSecuredData)
            };
        }

        /// <summary>
        /// Reverses ToXapiLocationSettings: each missing field becomes an empty string or the
        /// default value instead of null, and empty paths get the bare scheme again. Any secret
        /// still flagged Concealed raises ArgumentException first, so only real values reach stored
        /// settings.
        /// </summary>
        public static LocationSettings ToLocationSettings(this XLocationSettings loc)
        {
            EnsurePasswordsAreNotConcealed(loc, nameof(loc));
            return new LocationSettings
            {
                FileSystemType = loc.FileSystemType ?? default,
                FtpPassword = loc.FtpPassword?.Value ?? "",
                FtpValidateCertificate = loc.FtpValidateCertificate ?? default,
                FtpPath = string.IsNullOrEmpty(loc.FtpPath) ? "ftp://" : loc.FtpPath,
                FtpUser = loc.FtpUser ?? "",
                GbJson = loc.GbJson?.Contents ?? "",
                GbPath = loc.GbPath ?? "",
                SharePointPath = loc.SharePointPath ?? "",
                LocalPath = loc.LocalPath ?? "",
                NsDomain = loc.NsDomain ?? "",
                NsPassword = loc.NsPassword?.Value ?? "",
                NsPath = string.IsNullOrEmpty(loc.NsPath) ? "smb://" : loc.NsPath,
                NsUser = loc.NsUser ?? "",
                SftpPassword = loc.SftpPassword?.Value ?? "",
                SftpPath = string.IsNullOrEmpty(loc.SftpPath) ? "sftp://" : loc.SftpPath,
                SftpUser = loc.SftpUser ?? "",
                SftpPrivateKey = loc.SftpPrivateKey?.Contents ?? "",
                SftpPrivateKeyName = loc.SftpPrivateKey?.Name ?? ""
            };
        }

        /// <summary>
        /// For each field, a non-null value in update wins over the saved one; for example, an
        /// update with FtpUser null and a saved value of "admin" keeps "admin". A null saved model
        /// counts as empty, and it must hold real secrets or ArgumentException is thrown.
        /// </summary>
        public static XLocationSettings Patch(this XLocationSettings update, XLocationSettings savedModel)
        {
            savedModel ??= new XLocationSettings();
            EnsurePasswordsAreNotConcealed(savedModel, nameof(savedModel));
            return savedModel with
            {
                FileSystemType = update.FileSystemType ?? savedModel.FileSystemType,
                FtpPassword = ConcealedPassword.Create(update.FtpPassword?.Value ?? savedModel.FtpPassword?.Value),
                FtpValidateCertificate = update.FtpValidateCertificate ?? savedModel.FtpValidateCertificate,
                FtpPath = update.FtpPath ?? savedModel.FtpPath,
                FtpUser = update.FtpUser ?? savedModel.FtpUser,
                GbJson = XConcealedDataFile.Create(update.GbJson?.Name ?? savedModel.GbJson?.Name, update.GbJson?.Contents ?? savedModel.GbJson?.Contents),
                GbPath = update.GbPath ?? savedModel.GbPath,
                SharePointPath = update.SharePointPath ?? savedModel.SharePointPath,
                LocalPath = update.LocalPath ?? savedModel.LocalPath,
                NsDomain = update.NsDomain ?? savedModel.NsDomain,
                NsPassword = ConcealedPassword.Create(update.NsPassword?.Value ?? savedModel.NsPassword?.Value),
                NsPath = update.NsPath ?? savedModel.NsPath,
                NsUser = update.NsUser ?? savedModel.NsUser,
                SftpPassword = ConcealedPassword.Create(update.SftpPassword?.Value ?? savedModel.SftpPassword?.Value),
                SftpPath = update.SftpPath ?? savedModel.SftpPath,
                SftpUser = update.SftpUser ?? savedModel.SftpUser,
                SftpPrivateKey = XConcealedDataFile.Create(update.SftpPrivateKey?.Name ?? savedModel.SftpPrivateKey?.Name, update.SftpPrivateKey?.Contents ?? savedModel.SftpPrivateKey?.Contents),
            };
        }

        /// <summary>
        /// Bad input adds errors to stack instead of throwing; only concealed secrets raise
        /// ArgumentException. A missing FileSystemType gives REQUIRED, and types without a case
        /// here pass with no checks.
        /// </summary>
        public static async System.Threading.Tasks.Task Validate(ILogger logger, ModelStack stack, IFilesystemFactory filesystemFactory, XLocationSettings fullModel, CancellationToken cancellationToken)
        {
            EnsurePasswordsAreNotConcealed(fullModel, nameof(fullModel));
            if (fullModel.FileSystemType.HasValue)
            {
                switch (fullModel.FileSystemType.Value)
                {
                    case FileSystemType.Local:
                        // A null LocalPath gets only REQUIRED; an empty one gets REQUIRED and is
                        // also passed to IsSuitableLocation.
                        if (string.IsNullOrEmpty(fullModel.LocalPath))
                            stack.AddModelError(nameof(fullModel.LocalPath), "WARNINGS.XAPI.REQUIRED");
                        if (fullModel.LocalPath is not null && !GenericUtilsNet.Utilities.IsSuitableLocation(fullModel.LocalPath))
                            stack.AddModelError(nameof(fullModel.LocalPath), "WARNINGS.XAPI.INVALID_PATH");
                        break;
                    case FileSystemType.Ftp:
                        if (string.IsNullOrEmpty(fullModel.FtpPath))
                            stack.AddModelError(nameof(fullModel.FtpPath), "WARNINGS.XAPI.REQUIRED");
                        if (fullModel.FtpPath is { } path)
                        {
                            string protocol = SourceArray.Aggregate(path.Trim(), (path, protocol) => path.Replace(protocol, string.Empty));
                            if (string.IsNullOrEmpty(protocol))
                                stack.AddModelError(nameof(fullModel.FtpPath), "WARNINGS.XAPI.REQUIRED");
                            if (protocol?.IndexOf(' ') != -1 || protocol?.IndexOf('\t') != -1)
                                stack.AddModelError(nameof(fullModel.FtpPath), "WARNINGS.XAPI.PATH_SHOULD_NOT_CONTAIN_SPACES");
                            // Only the FTP fields go into these settings, so the check connects
                            // with exactly the submitted path and credentials.
                            var loc = new LocationSettings
                            {
                                FtpPath = path,
                                FtpUser = fullModel.FtpUser ?? string.Empty,
                                FtpPassword = fullModel.FtpPassword?.Value ?? string.Empty,
                                FtpValidateCertificate = fullModel.FtpValidateCertificate ?? false,
                                FileSystemType = FileSystemType.Ftp,
                            };
                            var fs = filesystemFactory.CreateFileSystem(loc);
                            try
                            {
                                // The linked source lets either caller cancellation or the
                                // 30-second limit stop the check.
                                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                cancellationTokenSource.CancelAfter(ValidateTimeout);
                                if (!await fs.ValidatePath(path, cancellationTokenSource.Token))
                                    stack.AddModelError(nameof(fullModel.FtpPath), "WARNINGS.XAPI.INVALID_PATH");
                            }
                            catch (FluentFTP.Exceptions.FtpCommandException ex)
                            {
                                logger.LogError("FtpCommandException: {Message}", ex.Message);
                                // 530 is the standard FTP reply for a failed login, so it is
                                // reported as bad credentials; any other command failure is
                                // reported as a connection failure.
                                if (ex.CompletionCode == "530")
                                    stack.AddModelError("WARNINGS.XAPI.INVALID_CREDENTIALS");
                                else
                                    stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_FTP");
                            }
                            catch (Exception ex)
                            {
                                // Every other exception, of any kind, is reported as
                                // CANNOT_CONNECT_FTP without a field name.
                                logger.LogError("Exception: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_FTP");
                            }
                        }
                        else
                        {
                            stack.AddModelError(nameof(fullModel.FtpPath), "WARNINGS.XAPI.REQUIRED");
                        }
                        break;
                    case FileSystemType.Smb:
                        // The SMB settings carry only the domain and credentials; the share path
                        // goes to ValidatePath instead, with null sent as an empty string.
                        if (fullModel.NsDomain is { } domain)
                        {
                            var loc = new LocationSettings
                            {
                                NsDomain = domain,
                                NsUser = fullModel.NsUser ?? string.Empty,
                                NsPassword = fullModel.NsPassword?.Value ?? string.Empty,
                                FileSystemType = FileSystemType.Smb
                            };
                            var fs = filesystemFactory.CreateFileSystem(loc);
                            try
                            {
                                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                cancellationTokenSource.CancelAfter(ValidateTimeout);
                                if (!await fs.ValidatePath(fullModel.NsPath ?? string.Empty, cancellationTokenSource.Token))
                                    stack.AddModelError(nameof(fullModel.NsPath), "WARNINGS.XAPI.INVALID_PATH");
                            }
                            catch (DirectoryNotFoundException ex)
                            {
                                // DirectoryNotFoundException derives from IOException, so it has
                                // to be caught before the IOException handler; otherwise a missing
                                // directory would be reported as bad credentials.
                                logger.LogError("DirectoryNotFoundException: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_SMB");
                            }
                            catch (IndexOutOfRangeException ex)
                            {
                                logger.LogError("IndexOutOfRangeException: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_SMB");
                            }
                            catch (IOException ex)
                            {
                                // Any other IOException from the connection is reported as a login
                                // failure.
                                logger.LogError("IOException: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.INVALID_CREDENTIALS");
                            }
                            catch (Exception ex)
                            {
                                logger.LogError("Exception: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_SMB");
                            }
                        }
                        else
                        {
                            stack.AddModelError(nameof(fullModel.NsDomain), "WARNINGS.XAPI.REQUIRED");
                        }
                        break;
                    case FileSystemType.Sftp:
                        // A null SftpPath gives REQUIRED; an empty one is still tried against the
                        // server.
                        if (fullModel.SftpPath is { } sftpPath)
                        {
                            // The password, the private key and the key's file name are all passed
                            // on, so either kind of login can be checked.
                            var loc = new LocationSettings
                            {
                                SftpPath = sftpPath,
                                SftpUser = fullModel.SftpUser ?? string.Empty,
                                SftpPassword = fullModel.SftpPassword?.Value ?? string.Empty,
                                SftpPrivateKey = fullModel.SftpPrivateKey?.Contents ?? string.Empty,
                                SftpPrivateKeyName = fullModel.SftpPrivateKey?.Name ?? string.Empty,
                                FileSystemType = FileSystemType.Sftp
                            };
                            var fs = filesystemFactory.CreateFileSystem(loc);
                            try
                            {
                                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                cancellationTokenSource.CancelAfter(ValidateTimeout);
                                if (!await fs.ValidatePath(sftpPath, cancellationTokenSource.Token))
                                    stack.AddModelError(nameof(fullModel.SftpPath), "WARNINGS.XAPI.INVALID_PATH");
                            }
                            catch (Renci.SshNet.Common.SshAuthenticationException ex)
                            {
                                // Authentication failures map to INVALID_CREDENTIALS; a missing
                                // remote path and every other error map to CANNOT_CONNECT_SFTP.
                                logger.LogError("SshAuthenticationException: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.INVALID_CREDENTIALS");
                            }
                            catch (Renci.SshNet.Common.SftpPathNotFoundException ex)
                            {
                                logger.LogError("SftpPathNotFoundException: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_SFTP");
                            }
                            catch (Exception ex)
                            {
                                logger.LogError("Exception: {Message}", ex.Message);
                                stack.AddModelError("WARNINGS.XAPI.CANNOT_CONNECT_SFTP");
                            }
                        }
                        else
                        {
                            stack.AddModelError(nameof(fullModel.SftpPath), "WARNINGS.XAPI.REQUIRED");
                        }
                        break;
                    case FileSystemType.GoogleBucket:
                        // The JSON contents are required; a null or empty value gives REQUIRED
                        // without any connection attempt.
                        if (fullModel.GbJson?.Contents is { } gbjson && !string.IsNullOrEmpty(gbjson))
                        {
                            try
                            {
                                // Here, unlike the other cases, the file system is built inside
                                // the try, so an error creating it from the JSON is also reported
                                // as CANNOT_CONNECT_GOOGLE_BUCKET on the GbJson field.
                                var loc = new LocationSettings
                                {
                                    GbJson = gbjson,
                                    FileSystemType = FileSystemType.GoogleBucket
                                };
                                var fs = filesystemFactory.CreateFileSystem(loc);
                                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                cancellationTokenSource.CancelAfter(ValidateTimeout);
                                // A null GbPath is validated as an empty string.
                                if (!await fs.ValidatePath(fullModel.GbPath ?? string.Empty, cancellationTokenSource.Token))
                                    stack.AddModelError(nameof(fullModel.GbPath), "WARNINGS.XAPI.INVALID_PATH");
                            }
                            catch (Exception ex)
                            {
                                logger.LogError("Exception: {Message}", ex.Message);
                                stack.AddModelError(nameof(fullModel.GbJson), "WARNINGS.XAPI.CANNOT_CONNECT_GOOGLE_BUCKET");
                            }
                        }
                        else
                        {
                            stack.AddModelError(nameof(fullModel.GbJson), "WARNINGS.XAPI.REQUIRED");
                        }
                        break;
                }
            }
            else
            {
                stack.AddModelError(nameof(fullModel.FileSystemType), "WARNINGS.XAPI.REQUIRED");
            }
        }

        /// <summary>
        /// Runs first in ToLocationSettings, Patch and Validate, and paramName names the offending
        /// argument in the exception. The three passwords are checked before the private key, so
        /// the message shows which kind of secret was still concealed.
        /// </summary>
        private static void EnsurePasswordsAreNotConcealed(this XLocationSettings loc, string paramName)
        {
            if (loc.FtpPassword?.Concealed == true || loc.NsPassword?.Concealed == true || loc.SftpPassword?.Concealed == true)
            {
                throw new ArgumentException("Password values are expected.", paramName);
            }
            if (loc.SftpPrivateKey?.Concealed == true)
            {
                throw new ArgumentException("SftpPrivateKey value is expected.", paramName);
            }
        }
    }
}
