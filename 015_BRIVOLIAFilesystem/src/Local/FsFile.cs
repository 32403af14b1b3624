/*
 * Wraps one local FileStream as an IFile. Create makes or truncates the file; Open opens an
 * existing file with the requested access while others may still read and write it. Copies run on
 * that one stream, GetStream returns it, and Dispose closes it once.
 */
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem.Local
{

    public sealed class FsFile : IFile
    {
        private readonly Stream _stream;
        private bool _closed;
        public string Name { get; }
        public string FullName { get; }

        internal FsFile(string fullName, string file, Stream stream)
        {
            FullName = fullName;
            _stream = stream;
            Name = file;
        }

        internal static FsFile Create(IFolder parent, string file)
        {
            string path = Path.Combine(parent.FullName, file);
            return new FsFile(path, file, File.Create(path));
        }

        internal static FsFile Open(IFolder parent, string file, FileAccess access)
        {
            string path = Path.Combine(parent.FullName, file);
            return new FsFile(path, file, File.Open(path, FileMode.Open, access, FileShare.ReadWrite));
        }

        public Task CopyToAsync(Stream destination, DownloadOptions options = null, CancellationToken cancellationToken = default)
        {
            return _stream.CopyToAsync(destination, cancellationToken);
        }

        public Task CopyFromAsync(Stream source, CancellationToken cancellationToken = default)
        {
            return source.CopyToAsync(_stream, cancellationToken);
        }

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            _stream.Dispose();
        }

        /// <summary>
        /// Hands out the owned stream itself, so disposing this file also closes what the caller
        /// holds.
        /// </summary>
        public Stream GetStream(DownloadOptions options)
        {
            return _stream;
        }
    }
}
