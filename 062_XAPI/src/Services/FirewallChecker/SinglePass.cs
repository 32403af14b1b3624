/*
 * Hands out items in array order and skips those that have failed too often; the failure counts
 * are shared by every iterator. Each item keeps a total failure count and a consecutive one, and
 * it stays eligible while both are below the limits given to the constructor. An iterator starts
 * on the first eligible item. Move records a failure on its current item and advances to the next
 * eligible one, and Dispose clears the consecutive count of the item it stopped on.
 */
using System;

namespace XAPI.Services.FirewallChecker;

internal class SinglePass<T>(T[] items, long total, long seq) {
    private readonly T[] items = items;
    private readonly long length = items.Length;
    private readonly Counter[] fails = new Counter[items.Length];
    private Counter limit = new(total, seq);

    public Iterator Current() {
        return new IteratorImpl(this);
    }

    /// <summary>
    /// With limits total 5 and seq 2, an item that failed twice in a row is skipped even though its
    /// total is only 2.
    /// </summary>
    private bool Check(ref Counter cnt) {
        return cnt.total < limit.total && cnt.seq < limit.seq;
    }

    private struct Counter(long total, long seq) {
        public long total = total;
        public long seq = seq;

        public void Inc() {
            this.total++;
            this.seq++;
        }
        public void Reset() {
            this.seq = 0;
        }
    }

    private class IteratorImpl : Iterator {
        private readonly SinglePass<T> list;
        private long current;

        public IteratorImpl(SinglePass<T> list) {
            this.list = list;
            Find();
        }

        public T? Get() {
            if(this.current >= list.length) {
                return default(T);
            }
            return list.items[this.current];
        }

        public T? Move() {
            lock(list.fails) {
                if(this.current < list.length) {
                    list.fails[this.current++].Inc();
                    return Find();
                }
            }
            return default;
        }

        public void Dispose() {
            if(this.current < list.length) {
                lock(list.fails) {
                    list.fails[current].Reset();
                }
            }
        }

        private T? Find() {
            lock(list.fails) {
                while(this.current < list.length) {
                    if(list.Check(ref list.fails[current])) {
                        return list.items[current];
                    }
                    current++;
                }
            }
            return default(T);
        }
    }

    public interface Iterator : IDisposable
    {
        T? Get();
        T? Move();
    }
}
