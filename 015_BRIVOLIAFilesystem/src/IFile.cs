/*
 * Describes one open remote file that can be streamed, filled from a stream or copied out, and is
 * disposable.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem
{
    public interface IFile : IDisposable
    {
        #region Properties
        string FullName { get; }
        #endregion

        #region Methods

        Stream GetStream(DownloadOptions options = null);

        Task CopyFromAsync(Stream stream, CancellationToken cancellationToken = default);

        Task CopyToAsync(Stream destination, DownloadOptions options = null, CancellationToken cancellationToken = default);

        #endregion
    }
}
