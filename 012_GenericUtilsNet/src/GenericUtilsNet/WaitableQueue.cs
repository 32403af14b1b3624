using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    /// <summary>A first-in first-out queue whose readers wait for the next item.</summary>
    public class WaitableQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> _items = new ConcurrentQueue<T>();
        private readonly SemaphoreSlim _count = new SemaphoreSlim(0);

        public void Enqueue(T item)
        {
            _items.Enqueue(item);
            _count.Release();
        }

        /// <summary>The next item, waiting up to <paramref name="millisecondsTimeout"/> (-1: no limit); default(T) when none came.</summary>
        public T Dequeue(int millisecondsTimeout)
        {
            return _count.Wait(millisecondsTimeout) && _items.TryDequeue(out var item) ? item : default;
        }

        public async Task<T> DequeueAsync(CancellationToken cancellationToken = default)
        {
            await _count.WaitAsync(cancellationToken).ConfigureAwait(false);
            return _items.TryDequeue(out var item) ? item : default;
        }

        /// <summary>Drops the waiting items.</summary>
        public void Clear()
        {
            while (_count.Wait(0))
                _items.TryDequeue(out _);
        }

        public void Dispose()
        {
            _count.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
