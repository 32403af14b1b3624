/*
 * Holds a ReaderWriterLockSlim read or write lock for a using block: Reader or Writer enters the
 * lock as the struct is built, and Dispose exits the same mode.
 */
using System;
using System.Threading;

namespace GenericUtilsNet
{
    /// <summary>
    /// Holds a read or write lock of a <see cref="ReaderWriterLockSlim"/> for a using block.
    /// </summary>
    public readonly struct SRWLocker : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;
        private readonly bool _write;

        private SRWLocker(ReaderWriterLockSlim rwLock, bool write)
        {
            _lock = rwLock;
            _write = write;
            // The lock is entered here, so it is already held once Reader or Writer returns.
            if (write)
                rwLock.EnterWriteLock();
            else
                rwLock.EnterReadLock();
        }

        public static SRWLocker Reader(ReaderWriterLockSlim rwLock) => new SRWLocker(rwLock, false);

        public static SRWLocker Writer(ReaderWriterLockSlim rwLock) => new SRWLocker(rwLock, true);

        public void Dispose()
        {
            // The mode is chosen by _write because ReaderWriterLockSlim throws when a thread exits
            // a mode it does not hold.
            if (_write)
                _lock.ExitWriteLock();
            else
                _lock.ExitReadLock();
        }
    }
}
