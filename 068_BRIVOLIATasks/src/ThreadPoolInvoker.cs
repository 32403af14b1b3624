/*
 * Runs each runnable as a LongRunning task, which the default scheduler gives its own thread
 * instead of a pool slot, and returns the runnable's event at once so the caller can keep
 * scheduling.
 */
namespace _BRIVOLIA.Tasks
{
    /// <summary>
    /// Implements I3cxInvoker using the standard .NET thread pool
    /// </summary>
    public sealed class ThreadPoolInvoker : I3cxInvoker
    {
        /// <summary>
        /// Invokes the entity as a working item of a thread pool
        /// </summary>
        /// <param name="a">Object which implements a I3cxRunnable</param>
        /// <returns></returns>
        public WaitHandle Invoke(I3cxRunnable a)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Factory.StartNew(
            () =>
            {
                try
                {
                    a.Run();
                }
                finally
                {
                    // The finally sets the event even when Run throws, so nothing waiting on the
                    // task is left blocked.
                    a.EventWaitHandle.Set();
                }
            }, TaskCreationOptions.LongRunning);
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            return a.EventWaitHandle;
        }

        public void Dispose()
        {
            // Disposing only blocks new Invoke calls; work already started keeps running.
            _disposed = true;
        }

        bool _disposed = false;
    }
}
