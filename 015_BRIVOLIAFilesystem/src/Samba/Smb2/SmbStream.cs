/*
 * Exposes an open SMB file handle as a Stream. The position is kept locally and sent as the offset
 * of every read and write, so no call depends on a server-side file pointer. Reads and writes are
 * split into requests of at most 64 KiB. Closing the stream closes the handle and disposes the
 * SmbContext it was given, which ends that connection.
 */
using System.Buffers;
using SMBLibrary;
using SMBLibrary.Client;
using Microsoft.Extensions.Logging;
using System;

namespace _BRIVOLIA.Filesystem.Samba.Smb2
{
    /// <summary>
    /// Stream over SMB connection
    /// </summary>
    class SmbStream : Stream
    {
        readonly ILogger logger;
        readonly SmbContext _smb;
        readonly object _handle;
        readonly FileAccess _access;
        long _position;
        long _length;
        /// <summary>
        /// Guards Close so the handle and connection are released once; DoWrite checks it too.
        /// </summary>
        bool _closed;
        const int MaxBufferLen = 65536;

        internal SmbStream(ILogger logger, SmbContext smb, object handle, FileAccess access)
        {
            this.logger = logger;
            _smb = smb;
            _handle = handle;
            _access = access;
        }

        public override void Close()
        {
            base.Close();
            if (_closed)
                return;
            _closed = true;

            _smb.Store.CloseFile(_handle);
            _smb.Dispose();
        }

        /// <summary>
        /// The direction is fixed at construction: read streams cannot write and write streams
        /// cannot read.
        /// </summary>
        public override bool CanRead => _access == FileAccess.Read;

        public override bool CanSeek => true;

        public override bool CanWrite => _access == FileAccess.Write;

        public override long Length
        {
            get
            {
                // Read streams ask the server for the end-of-file size and cache it. A zero result
                // is not cached, so an empty file is queried on every call. Write streams always
                // report 0.
                if (_access == FileAccess.Read && _length == 0)
                {
                    if (_smb.Store.GetFileInformation(out var fileInformation, _handle, FileInformationClass.FileStandardInformation) == NTStatus.STATUS_SUCCESS)
                    {
                        _length = ((FileStandardInformation)fileInformation).EndOfFile;
                    }
                }
                
                return _length;
            }
        }

        public override long Position
        {
            get => this._position;
            set => this._position = value;
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Reads are positional at _position. For count 150000 it sends two 65536-byte requests,
        /// then one for the remaining 18928. Any non-success status ends the call with the bytes
        /// read so far. That includes the end-of-file status a server returns past the end, so a
        /// read at the end returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] buffer2;
            int ret = 0;
            int n;
            int offset2 = offset;
            
            while (count >= MaxBufferLen)
            {
                var readResult = _smb.Store.ReadFile(out buffer2, _handle, _position, MaxBufferLen);
                if (readResult != NTStatus.STATUS_SUCCESS)
                {
                    logger.LogError("SmbStream.Read(). result={Status}", readResult);
                    return ret;
                }
                n = buffer2.Length;
                Array.Copy(buffer2, 0, buffer, offset2, n);
                offset2 += n;
                _position += n;
                ret += n;
                count -= n;
            }

            if (count > 0)
            {
                var readResult = _smb.Store.ReadFile(out buffer2, _handle, _position, count);
                if (readResult != NTStatus.STATUS_SUCCESS)
                {
                    logger.LogError("SmbStream.Read(). result={Status}", readResult);
                    return ret;
                }
                n = buffer2.Length;
                Array.Copy(buffer2, 0, buffer, offset2, n);
                _position += n;
                ret += n;
            }
            return ret;
            
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (!CanSeek)
                throw new NotSupportedException();

            if (origin == SeekOrigin.Begin)
                _position = offset;
            else
            {
                if (origin == SeekOrigin.Current)
                    _position += offset;
                else
                    _position = this.Length + offset;
            }
            return _position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Full 64 KiB chunks are copied through a pooled buffer, and the remainder goes straight
        /// from the caller's array. For count 100000 it writes 65536 bytes, then 34464.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The rented array may be longer than requested, so DoWrite copies each chunk into an
            // exact-size array before sending it.
            byte[] buffer2 = ArrayPool<byte>.Shared.Rent(MaxBufferLen);
            try
            {
                while (count >= MaxBufferLen)
                {
                    Array.Copy(buffer, offset, buffer2, 0, MaxBufferLen);
                    int n = DoWrite(buffer2, 0, MaxBufferLen);
                    offset += n;
                    count -= n;
                }
                if (count > 0)
                    DoWrite(buffer, offset, count);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer2);
            }
        }

        /// <summary>
        /// Sends count bytes at _position and advances by the count the server reports. WriteFile
        /// takes a whole array, so a slice is copied out unless it already spans the full buffer.
        /// On failure the stream is disposed, releasing the handle and connection, before
        /// IOException is thrown.
        /// </summary>
        int DoWrite(byte[] buffer, int offset, int count)
        {
            if (_closed)
                throw new ObjectDisposedException(nameof(_smb), "Samba client has been disposed already");
            // numBytesWritten must be less or equal to client.MaxWriteSize. Caller must ensure this.
            byte[] data = buffer;
            if (offset != 0 || buffer.Length != count)
            {
                data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
            }

            int numbWritten;
            NTStatus status = _smb.Store.WriteFile(out numbWritten, _handle, _position, data);
            if (status != NTStatus.STATUS_SUCCESS)
            {
                logger.LogError("SmbStream.DoWrite(). result={Status}", status);
                Dispose();
                throw new IOException($"Cannot write to SMB stream, status={status}");
            }
            _position += numbWritten;
            return numbWritten;
        }

    }
}
