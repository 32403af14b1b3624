/*
 * In-memory pipe that lets a background transfer and the caller work on one object at the same
 * time. PipeStreamer holds the two ends of one pipe as streams: what is written to Writer is read
 * from Reader, and disposing Writer ends the data. PipeStreamWrapper is the end handed to the
 * caller. The background task reports its outcome on it: SetException records a failure, which the
 * caller's next read or write (or, for an upload, the close) throws, and Complete marks the task as
 * finished. Closing a read end cancels Token, which stops a download still running; closing a
 * write end ends the data and waits until the upload has finished.
 */
using System.IO.Pipelines;

namespace _BRIVOLIA.Filesystem.GoogleBuckets;

internal sealed class PipeStreamer
{
  public PipeStreamer()
  {
    var pipe = new Pipe();
    Reader = pipe.Reader.AsStream();
    Writer = pipe.Writer.AsStream();
  }

  public Stream Reader { get; }
  public Stream Writer { get; }
}

internal sealed class PipeStreamWrapper : Stream
{
  private readonly Stream _inner;
  private readonly long _length;
  private readonly CancellationTokenSource _cancel = new();
  private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private Exception _error;
  private long _position;
  private bool _closed;

  /// <param name="inner">one end of a PipeStreamer</param>
  /// <param name="length">size of the data to be read, or -1 when unknown</param>
  public PipeStreamWrapper(Stream inner, long length = -1)
  {
    _inner = inner;
    _length = length;
  }

  /// <summary>Cancelled when a read end is closed.</summary>
  public CancellationToken Token => _cancel.Token;

  public void SetException(Exception ex) => _error = ex;

  public void Complete() => _done.TrySetResult();

  private void ThrowIfFailed()
  {
    if (_error != null)
      throw new IOException(_error.Message, _error);
  }

  public override bool CanRead => _inner.CanRead;
  public override bool CanSeek => false;
  public override bool CanWrite => _inner.CanWrite;
  public override long Length => _length >= 0 ? _length : throw new NotSupportedException();

  public override long Position
  {
    get => _position;
    set => throw new NotSupportedException();
  }

  public override void Flush() => _inner.Flush();

  public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

  public override int Read(byte[] buffer, int offset, int count)
  {
    ThrowIfFailed();
    var n = _inner.Read(buffer, offset, count);
    // The data ends early when the download failed: report that instead of a short file.
    if (n == 0)
      ThrowIfFailed();
    _position += n;
    return n;
  }

  public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
  {
    ThrowIfFailed();
    var n = await _inner.ReadAsync(buffer, cancellationToken);
    if (n == 0)
      ThrowIfFailed();
    _position += n;
    return n;
  }

  public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

  public override void Write(byte[] buffer, int offset, int count)
  {
    ThrowIfFailed();
    _inner.Write(buffer, offset, count);
    _position += count;
  }

  public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
  {
    ThrowIfFailed();
    await _inner.WriteAsync(buffer, cancellationToken);
    _position += buffer.Length;
  }

  public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

  public override void SetLength(long value) => throw new NotSupportedException();

  protected override void Dispose(bool disposing)
  {
    if (_closed || !disposing)
    {
      base.Dispose(disposing);
      return;
    }
    _closed = true;
    base.Dispose(disposing);

    if (_inner.CanWrite)
    {
      // End of data for the upload, then wait for it to finish and report how it went.
      _inner.Dispose();
      _done.Task.GetAwaiter().GetResult();
      ThrowIfFailed();
    }
    else
    {
      _cancel.Cancel();
      _inner.Dispose();
    }
  }
}
