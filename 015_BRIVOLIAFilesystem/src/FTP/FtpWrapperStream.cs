/*
 * Wraps a raw FluentFTP transfer stream together with the client that opened it, passing reads,
 * writes, seeks and capability flags straight through. Closing is where it does its own work. For
 * uploads it flushes, closes the raw stream and polls the server until the file size equals the
 * bytes written. It then disposes the client, so the connection lives exactly as long as the
 * stream.
 */
using FluentFTP;
using System;
using System.IO;
using System.Threading;

namespace _BRIVOLIA.Filesystem.FTP
{
    // this is required because we need to close a filestream on FTP because the size is not updated until we close the stream and we need the explicit close on it
    internal class FtpWrapperStream : Stream
    {
        #region Fields

        private readonly IFtpClient _client;
        private readonly Stream _rawStream;
        private readonly string _name;
        /// <summary>
        /// Set by the first Close, so any later Close or Dispose call does nothing.
        /// </summary>
        private bool _closed;
        private readonly bool _uploading;

        #endregion

        #region Constructor
        public FtpWrapperStream(IFtpClient client, Stream original, string name, bool uploading)
        {
            _client = client;
            _rawStream = original;
            _name = name;
            _uploading = uploading;
        }

        #endregion

        #region Stream methods

        /// <summary>
        /// Stream.Dispose calls Close, so disposing the wrapper, or an FtpFile that holds it, also
        /// ends up here.
        /// </summary>
        public override void Close()
        {
            base.Close();

            if (_closed)
                return;
            _closed = true;

            try
            {
                // Flush errors are swallowed; a short upload is caught by the size check below
                // instead.
                if (_uploading)
                    _rawStream.Flush();
            }
            catch
            {
            }

            // The raw position is read before closing and counts the bytes written. It stays 0 for
            // reads, so reads skip the check.
            long offset = 0;

            try
            {
                // wait for transfer to complete
                if (_uploading)
                    offset = _rawStream.Position;
                _rawStream.Close();

                // An empty upload also has an offset of 0 and so is never checked.
                if (offset != 0)
                {
                    var uri = new UriBuilder(_name);
                    long size = _client.GetFileSize(uri.Uri.AbsolutePath);
                    // For example, 5000 bytes are written and the server first reports 4096; after a
                    // 1-second sleep it reports 5000 and the loop stops. The server size is re-read at
                    // most ten times, about ten seconds, before the exception below.
                    for (int i = 0; i < 10 && (offset != size); i++)
                    {
                        Thread.Sleep(1000);
                        size = _client.GetFileSize(uri.Uri.AbsolutePath);
                    }
                    if (offset != size)
                        throw new Exception($"Cannot upload data to FTP. required size = {offset}. realsize = {size}");
                }
            }
            finally
            {
                _client.Dispose();
            }
        }

        public override bool CanRead
        {
            get
            {
                return _rawStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return _rawStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return _rawStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return _rawStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return _rawStream.Position;
            }

            set
            {
                _rawStream.Position = value;
            }
        }

        public override void Flush()
        {
            _rawStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _rawStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _rawStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _rawStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _rawStream.Write(buffer, offset, count);
        }

        #endregion

    }
}
