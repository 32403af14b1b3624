/*
 * Wraps an SSH.NET SFTP file stream so that every Stream member passes straight through, with two
 * exceptions. Seek from the end has its offset sign flipped. Close also disposes the owning
 * SftpFile. Because SftpFile.Dispose in turn closes this stream, the two objects guard each other
 * with their closed flags, so whichever is closed first releases the stream and the SFTP
 * connection once.
 */
using System.IO;
using Renci.SshNet.Sftp;

namespace _BRIVOLIA.Filesystem.SFTP
{
    /// <summary>
    /// fixes mishandling of the seek&apos;s offset by the SFTP stream.
    /// </summary>
    internal class FixedSftpFileStream : Stream
    {
        private readonly SftpFileStream _original;

        private readonly SftpFile _owner;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="original"></param>
        public FixedSftpFileStream(SftpFile owner, SftpFileStream original)
        {
            _owner = owner;
            _original = original;
        }

        /// <inheritdoc />
        public override bool CanRead => _original.CanRead;

        /// <inheritdoc />
        public override bool CanSeek => _original.CanSeek;

        /// <inheritdoc />
        public override bool CanWrite => _original.CanWrite;

        /// <inheritdoc />
        public override long Length => _original.Length;

        /// <inheritdoc />
        public override long Position { get => _original.Position; set => _original.Position = value; }

        /// <inheritdoc />
        public override void Flush()
        {
            _original.Flush();
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            return _original.Read(buffer, offset, count);
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            // the SFTP stream counts an offset from the end as a positive number, so the sign is flipped

            if (origin == SeekOrigin.End)
                return _original.Seek(-offset, origin);
            else
                return _original.Seek(offset, origin);
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            _original.SetLength(value);
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            _original.Write(buffer, offset, count);
        }

        /// <inheritdoc />
        public override void Close()
        {
            // Stream.Close runs Dispose(true), which this class leaves to the base, so the wrapped
            // stream is only closed by the lines after the guard.
            base.Close();

            if (IsClosed)
                return;

            // The flag is set before the owner is disposed because SftpFile.Dispose checks
            // IsClosed and would otherwise call Close again.
            IsClosed = true;

            _original.Close();
            // Disposing the owner disposes its SFTP connection, so closing this stream ends the
            // whole session.
            _owner.Dispose();
        }

        public bool IsClosed { get; private set; }

        /// <inheritdoc />
        public override bool CanTimeout => _original.CanTimeout;

        /// <inheritdoc />
        public override int ReadTimeout { get => _original.ReadTimeout;set => _original.ReadTimeout = value; }

        /// <inheritdoc />
        public override void WriteByte(byte value)
        {
            _original.WriteByte(value);
        }

        /// <inheritdoc />
        public override int ReadByte()
        {
            return _original.ReadByte();
        }

        /// <inheritdoc />
        ~FixedSftpFileStream()
        {
            Dispose(false);
        }
    }
}
