/*
 * Ties one open SFTP file stream to the SftpClient connection that opened it, so the connection
 * lives exactly as long as the file. The constructor wraps the stream in FixedSftpFileStream,
 * which points back at this object. Closing either the stream or this object closes the stream and
 * disposes the connection. Copies in both directions run through that single wrapped stream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace _BRIVOLIA.Filesystem.SFTP
{
    /// <summary>
    /// SFTP file, BEWARE!, all the exceptions are propagated from the stream, not from OpenStream
    /// </summary>
    internal class SftpFile : IFile
    {
        private readonly FixedSftpFileStream _sftpFileStream;
        private readonly SftpClient _conn;
        /// <summary>
        /// Set at the start of Dispose so that repeated or re-entrant calls return at once.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="fullName">path to the file itself</param>
        /// <param name="name">basename</param>
        /// <param name="sftpFileStream">already open FTP stream</param>
        /// <param name="conn">connection object, will be disposed along with the others upon errors</param>
        public SftpFile(string fullName, string name, SftpFileStream sftpFileStream, SftpClient conn)
        {
            FullName = fullName;
            Name = name;
            _sftpFileStream = new FixedSftpFileStream(this, sftpFileStream);
            _conn = conn;
        }

        /// <inheritdoc cref="IFile.Name"/>
        public string Name { get; }


        /// <inheritdoc cref="IFile.FullName"/>
        public string FullName { get; }


        /// <inheritdoc cref="IFile.CopyAsync"/>
        /// <exception cref="UnauthorizedAccessException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public Task CopyFromAsync(Stream stream, CancellationToken cancellationToken)
        {
            // beware!! SFTPFileStream does not respect CancellationToken
            return stream.CopyToAsync(_sftpFileStream, cancellationToken);
        }

        /// <summary>
        /// copy logic common to both stream and explicit call to copy the stream
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task CopyToAsync(Stream destination, DownloadOptions options, CancellationToken cancellationToken)
        {

            // Reads from the current stream position; the options argument plays no part.
            return _sftpFileStream.CopyToAsync(destination, cancellationToken);
        }


        /// <inheritdoc/>
        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            // When Dispose comes first, closing the stream calls back into Dispose, which returns
            // early because _closed is already set.
            if(!_sftpFileStream.IsClosed)
                _sftpFileStream.Close();
            _conn.Dispose();
        }

        /// <inheritdoc cref="IFile.GetStream"/>
        public Stream GetStream(DownloadOptions options)
        {
            // Always returns the same wrapper instance, whatever the options; disposing it also
            // disposes this file and its connection.
            return _sftpFileStream;
        }
    }
}
