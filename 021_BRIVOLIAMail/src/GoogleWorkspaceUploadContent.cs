/*
 * Streams a message into an HTTP request body as RFC 822 MIME, converting it only when the body is
 * written. Also defines a stream in which every member except CanSeek throws.
 */
#nullable enable
using System.Net;
using System.Net.Http.Headers;

namespace _BRIVOLIA.Mail
{
    internal sealed class GoogleWorkspaceUploadContent: HttpContent
    {
        private readonly string userName;
        private readonly SollavexMessage message;

        public GoogleWorkspaceUploadContent( string userName, SollavexMessage message )
        {
            this.userName = userName;
            this.message = message;

            Headers.ContentType = new MediaTypeHeaderValue( "message/rfc822" );
        }

        /// <summary>
        /// A new converter is created and disposed on each write, and the MIME email goes straight
        /// to the outgoing stream, so nothing is buffered here.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken )
        {
            using var converter = new SollavexMessageConverter();

            converter.Convert( message, userName );

            await converter.Email.WriteToAsync(stream, cancellationToken);
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context )
        {
            return SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        /// <summary>
        /// Reporting no known length makes HttpClient send the body without a Content-Length,
        /// typically chunked, because the size is only known after conversion.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }

    /// <summary>
    /// Only CanSeek answers, returning false; reading, writing, seeking, flushing, Length and
    /// Position all throw NotSupportedException.
    /// </summary>
    class NonSeekableStream : Stream
    {
        public override bool CanRead
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
