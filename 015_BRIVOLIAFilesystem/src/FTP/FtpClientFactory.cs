/*
 * Makes connected FluentFTP clients for FtpFilesystem and FtpFolder. Host and port come from the
 * path's URI (port 21 when none is given); TLS is used when the server offers it, and the
 * server's certificate is checked only when validateCertificate is set. Client messages go to
 * this factory's logger through FtpLogger.
 */
using FluentFTP;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.FTP
{
    internal class FtpClientFactory : IFtpClientFactory
    {
        readonly ILogger<FtpClientFactory> logger;

        public FtpClientFactory(ILogger<FtpClientFactory> logger)
        {
            this.logger = logger;
        }

        static FtpConfig Config(bool validateCertificate) => new FtpConfig
        {
            EncryptionMode = FtpEncryptionMode.Auto,
            ValidateAnyCertificate = !validateCertificate
        };

        public IFtpClient CreateFtpClient(string path, NetworkCredential credential, bool validateCertificate)
        {
            var uri = new UriBuilder(path).Uri;
            var client = new FtpClient(uri.Host, credential, uri.Port > 0 ? uri.Port : 21, Config(validateCertificate), new FtpLogger(logger));
            try
            {
                client.Connect();
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        public async Task<IAsyncFtpClient> CreateFtpClientAsync(string path, NetworkCredential credential, bool validateCertificate, CancellationToken cancellationToken)
        {
            var uri = new UriBuilder(path).Uri;
            var client = new AsyncFtpClient(uri.Host, credential, uri.Port > 0 ? uri.Port : 21, Config(validateCertificate), new FtpLogger(logger));
            try
            {
                await client.Connect(cancellationToken);
                return client;
            }
            catch
            {
                await client.DisposeAsync();
                throw;
            }
        }
    }
}
