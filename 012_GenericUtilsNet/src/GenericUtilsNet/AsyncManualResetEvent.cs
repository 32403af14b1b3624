/*
 * Async gate that stays open once Set: every current and later WaitAsync task completes until
 * Reset swaps in a fresh pending source. Reset only replaces a completed source, retrying the
 * compare-exchange if another thread replaced it first.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>();

        public Task WaitAsync()
        {
            return m_tcs.Task;
        }

        public void Set()
        {
            m_tcs.TrySetResult(true);
        }

        public void Reset()
        {
            while (true)
            {
                TaskCompletionSource<bool> tcs = m_tcs;
                if (!tcs.Task.IsCompleted ||
                    Interlocked.CompareExchange(ref m_tcs, new TaskCompletionSource<bool>(), tcs) == tcs)
                    return;
            }
        }
    }
}
