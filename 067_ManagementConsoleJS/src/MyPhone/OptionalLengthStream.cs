/*
 * Wraps the response body so that small responses are held in memory and sent with a
 * Content-Length header, while larger ones switch to writing straight through. Writes go to a
 * MemoryStream until the buffered bytes plus the incoming write would reach 10 KB. At that point
 * the buffer is copied to the inner stream, and every later write goes there directly. Buffered
 * bytes reach the client only through that switch or through FinishAsync.
 */
using System;
using System.IO;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace ManagementConsoleJS.MyPhone;

public
class OptionalLengthStream
    : Stream, IHttpResponseBodyFeature
{
    /// <summary>
    /// Size in bytes, after which we break out that we're not zipping and write to body, so we don't have to buffer.
    /// The idea being, if we exceed 10KB, it'll likely degrade performance more than it improves it.
    /// </summary>
    public const int ZipSwitchThreshold = 10 * 1024;  // 10 kilobytes

    public Stream Stream => this;

    /// <summary>
    /// _responseStarted only ever changes from false to true, so once writes go unbuffered they
    /// never return to the buffer.
    /// </summary>
    private Stream CurrentStream => _responseStarted ? _innerStream : _buffer;

    public OptionalLengthStream(HttpContext httpContext, IHttpResponseBodyFeature innerBodyFeature)
    {
        _httpContext = httpContext;
        _innerBodyFeature = innerBodyFeature;
        _innerStream = _innerBodyFeature.Stream;
        _buffer = new MemoryStream();
    }

    // -- Stream --

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => CurrentStream.CanWrite;
    public override long Length => CurrentStream.Length;

    /// <summary>
    /// The pipe writes into this wrapper rather than the inner stream, so pipe output is buffered
    /// and counted the same way; leaveOpen stops completing the pipe from disposing this stream.
    /// </summary>
    public PipeWriter Writer => _pipeAdapter ??= PipeWriter.Create(Stream, new StreamPipeWriterOptions(leaveOpen: true));

    public override void Flush() => CurrentStream.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => CurrentStream.FlushAsync(cancellationToken);

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();
    public override void SetLength(long value) => throw new NotImplementedException();

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!_responseStarted && _buffer.Length is var bufLength && bufLength + count >= ZipSwitchThreshold)
        {
            // Ok, we've been writing enough that we think it's time to flip to unbuffered
            _responseStarted = true;
            _buffer.Position = 0;
            _buffer.WriteTo(_innerStream);
        }

        CurrentStream.Write(buffer, offset, count);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!_responseStarted && _buffer.Length + buffer.Length >= ZipSwitchThreshold)
        {
            // Ok, we've been writing enough that we think it's time to flip to unbuffered
            _responseStarted = true;
            // CopyToAsync reads from the current position, which sits at the end after writing, so
            // the buffer must be rewound or nothing would be copied.
            _buffer.Position = 0;
            await _buffer.CopyToAsync(_innerStream, cancellationToken);
        }

        await CurrentStream.WriteAsync(buffer, cancellationToken);
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (!_responseStarted && _buffer.Length + count >= ZipSwitchThreshold )
        {
            // Ok, we've been writing enough that we think it's time to flip to unbuffered
            _responseStarted = true;
            _buffer.Position = 0;
            await _buffer.CopyToAsync(_innerStream, cancellationToken);
        }

        await CurrentStream.WriteAsync(buffer.AsMemory(offset, count), cancellationToken);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposal frees only the memory buffer and leaves the inner response stream to its owner;
        // the flag turns CompleteAsync into a no-op.
        _buffer.Dispose();
        base.Dispose(disposing);
        _disposed = true;
    }

    public void DisableBuffering() => throw new NotImplementedException();

    // -- IHttpResponseBodyFeature --

    public async Task SendFileAsync(string path, long offset, long? count, CancellationToken cancellationToken = default)
    {
        // Marks the feature started, then copies the file through this stream's own write path, so
        // file bodies are buffered or passed through like any other write.
        if (!_started)
        {
            await StartAsync(cancellationToken);
        }
        // ZipStream may generate direct file body requests depending on Kestrel implementation.
        await SendFileFallback.SendFileAsync(Stream, path, offset, count, cancellationToken);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Starting only sets a flag: nothing is written here, and no headers are sent.
        if (_started)
            return Task.CompletedTask;

        _started = true;
        return Task.CompletedTask;
    }

    public async Task CompleteAsync()
    {
        if (_disposed)
            return;

        // Completion only completes the pipe writer, if one was created; it does not copy the
        // memory buffer to the client.
        if (_completed)
            return;

        if (!_started)
        {
            await StartAsync();
        }

        _completed = true;
        if (_pipeAdapter != null)
        {
            await _pipeAdapter.CompleteAsync();
        }
    }

    public async Task FinishAsync()
    {
        if (!_responseStarted)
        {
            // Response ended before exceeding size threshold, so we're disabling compression
            _httpContext.Response.ContentLength = _buffer.Length;
            _responseStarted = true;
            _buffer.Position = 0;
            await _buffer.CopyToAsync(_innerStream);
        }

        await CurrentStream.FlushAsync();
    }

    /// <summary>
    /// The buffer we hold while deciding whether to gzip or not
    /// </summary>
    private readonly MemoryStream _buffer;
    private readonly HttpContext _httpContext;
    private PipeWriter? _pipeAdapter;

    private readonly IHttpResponseBodyFeature _innerBodyFeature;
    private readonly Stream _innerStream;
    private bool _responseStarted;
    private bool _started;
    private bool _completed;
    private bool _disposed;
}
