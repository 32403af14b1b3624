/*
 * Supplies FluentFTP clients, synchronous or asynchronous, from a path, a credential and a
 * certificate flag. Each caller here owns and disposes the client it receives.
 */
using FluentFTP;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.FTP
{
    interface IFtpClientFactory
    {
        IFtpClient CreateFtpClient(string path, NetworkCredential credential, bool validateCertificate);
        Task<IAsyncFtpClient> CreateFtpClientAsync(string path, NetworkCredential credential, bool validateCertificate, CancellationToken cancellationToken);
    }
}
