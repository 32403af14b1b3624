/*
 * Lets a WaitHandle be awaited without blocking a thread. A thread-pool wait completes a
 * TaskCompletionSource with true when the handle is signalled, or with false on timeout, and a
 * token registration cancels it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace _torreLin.VoicemailBoxes
{
    internal static class WaitHandleExtensions
    {
        public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            RegisteredWaitHandle registeredHandle = null;
            CancellationTokenRegistration tokenRegistration = default;
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                // executeOnlyOnce is true, so the callback fires once, and its timed-out flag is
                // inverted to give the result.
                registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                    handle,
                    (state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
                    tcs,
                    millisecondsTimeout,
                    true);
                // If the token is already cancelled, the callback runs at once. Cancellation makes
                // the await throw TaskCanceledException instead of returning a value.
                tokenRegistration = cancellationToken.Register(
                    state => ((TaskCompletionSource<bool>)state).TrySetCanceled(),
                    tcs);
                return await tcs.Task;
            }
            finally
            {
                // Both registrations are released however the wait ends.
                registeredHandle?.Unregister(null);
                tokenRegistration.Dispose();
            }
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The timeout is cast to whole milliseconds as an int. Timeout.Infinite in the next
            // overload waits until the handle is signalled or the token is cancelled.
            return handle.WaitOneAsync((int)timeout.TotalMilliseconds, cancellationToken);
        }

        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
        {
            return handle.WaitOneAsync(Timeout.Infinite, cancellationToken);
        }
    }
}
