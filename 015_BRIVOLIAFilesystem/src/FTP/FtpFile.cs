/*
 * Presents one open FTP transfer as an IFile. The constructor wraps the raw transfer stream and
 * its client in a single FtpWrapperStream, and every copy or stream request goes through that
 * wrapper. Disposing the file closes the wrapper, which ends the transfer, checks an upload's size
 * on the server and releases the client.
 */
using FluentFTP;
using _BRIVOLIA.Filesystem;
using System;
using System.IO;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.FTP
{
    internal class FtpFile : IFile
    {
        #region Fields

        private readonly FtpWrapperStream _wrappedStream;
        private bool _closed;

        #endregion

        #region Properties

        public string Name { get; }
        public string FullName { get; }

        #endregion

        #region Contructor

        public FtpFile(string folder, string name, Stream stream, IFtpClient conn, bool uploading)
        {
            Name = name;
            FullName = folder + "/" + name;
            _wrappedStream = new FtpWrapperStream(conn, stream, FullName, uploading);
        }

        #endregion

        #region Public methods

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            _wrappedStream.Dispose();
        }

        #endregion

        #region IFile methods

        public async Task CopyFromAsync(Stream stream, System.Threading.CancellationToken cancellationToken)
        {
            await stream.CopyToAsync(_wrappedStream, cancellationToken);
        }

        public async Task CopyToAsync(Stream destination, DownloadOptions options, System.Threading.CancellationToken cancellationToken)
        {
            await _wrappedStream.CopyToAsync(destination, cancellationToken);
        }

        public Stream GetStream(DownloadOptions options = null)
        {
            // Every call returns the same wrapper, so closing what it returns also ends this
            // file's transfer.
            return _wrappedStream;
        }

        #endregion
    }
}
