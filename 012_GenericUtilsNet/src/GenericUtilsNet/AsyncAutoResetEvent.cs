/*
 * Lets async callers wait for a signal that releases one waiter per Set, first come first served.
 * A lock on the waiter queue guards both the queue and the latched flag. With no pending waiter,
 * Set latches the flag, and the next WaitAsync consumes it and completes at once; two Sets with
 * nobody waiting still latch only one signal.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public class AsyncAutoResetEvent
    {
        private readonly Queue<TaskCompletionSource<bool>> m_waits = new Queue<TaskCompletionSource<bool>>();
        private bool m_signaled;

        public AsyncAutoResetEvent(bool set = false)
        {
            m_signaled = set;
        }

        public Task WaitAsync()
        {
            lock (m_waits)
            {
                if (m_signaled)
                {
                    m_signaled = false;
                    return s_completed;
                }
                else
                {
                    // Asynchronous continuations keep awaiting code from running on the thread
                    // calling Set while it holds the lock.
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    m_waits.Enqueue(tcs);
                    return tcs.Task;
                }
            }
        }

        public Task WaitAsync(CancellationToken token)
        {
            lock (m_waits)
            {
                if (m_signaled)
                {
                    m_signaled = false;
                    return s_completed;
                }
                else
                {
                    var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // A canceled waiter stays queued; Set's TrySetResult fails for it and moves on
                    // to the next one.
                    token.Register(() => tcs.TrySetCanceled(), useSynchronizationContext: false);
                    m_waits.Enqueue(tcs);
                    return tcs.Task;
                }
            }
        }

        public void Set()
        {
            lock (m_waits)
            {
                while (m_waits.Count > 0)
                    if (m_waits.Dequeue().TrySetResult(true))
                        return;
                if (!m_signaled)
                    m_signaled = true;
            }
        }

        private readonly static Task s_completed = Task.FromResult(true);
    }
}
