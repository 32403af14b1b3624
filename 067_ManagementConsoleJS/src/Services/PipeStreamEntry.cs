/*
 * Holds a named pipe server stream, assigned after construction, together with a one-slot
 * semaphore that guards it. Dispose releases the semaphore first and then the stream, and skips
 * the stream when it was never assigned.
 */
using System.IO.Pipes;

namespace ManagementConsoleJS.Services;

/// <summary>
/// Represents a named pipe stream entry used for server-client communication.
/// Implements <see cref="IDisposable"/> to ensure proper cleanup of resources.
/// </summary>
internal class PipeStreamEntry : IDisposable
{
    /// <summary>
    /// Gets or sets the named pipe stream instance used for communication.
    /// May be null if the pipe hasn't been initialized yet.
    /// </summary>
    public NamedPipeServerStream? PipeStream { get; set; }

    /// <summary>
    /// Gets the semaphore used to synchronize pipe initialization and access.
    /// Ensures thread-safe initialization of the pipe stream.
    /// </summary>
    public SemaphoreSlim InitLock { get; } = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Disposes the named pipe stream entry and associated resources.
    /// Ensures both the initialization lock and pipe stream are properly disposed.
    /// </summary>
    public void Dispose()
    {
        InitLock.Dispose();
        PipeStream?.Dispose();
    }
}
