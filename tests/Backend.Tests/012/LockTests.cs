/*
 * Checks two locking helpers. InterProcessSync admits one holder of a named lock at a time.
 * SRWLocker's disposable scopes take a ReaderWriterLockSlim and release it.
 */
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class LockTests
{
    [Fact]
    public void InterProcessSync_OneHolderAtATime()
    {
        // A fresh Guid-named file under the test data folder keeps separate runs from sharing the
        // lock.
        var name = Path.Combine(TestEnvironment.AppData, $"lock-{Guid.NewGuid():N}");
        using var first = new InterProcessSync(name);
        using var second = new InterProcessSync(name);
        Assert.True(first.AcquireLock());
        Assert.False(second.AcquireLock());
        // A holder asking again gets an exception rather than a second acquisition.
        Assert.Throws<InvalidOperationException>(() => first.AcquireLock());
        first.Release();
        Assert.True(second.AcquireLock());
    }

    [Fact]
    public void SRWLocker_WriterExcludesReaders_ReadersShare()
    {
        using var rw = new ReaderWriterLockSlim();
        bool TryReadElsewhere()
        {
            var got = false;
            // ReaderWriterLockSlim tracks locks per thread, so the probe must run on another
            // thread; a zero timeout makes it answer at once instead of waiting.
            var other = new Thread(() => { if (got = rw.TryEnterReadLock(0)) rw.ExitReadLock(); });
            other.Start();
            other.Join();
            return got;
        }

        using (SRWLocker.Writer(rw))
            Assert.False(TryReadElsewhere());
        using (SRWLocker.Reader(rw))
            Assert.True(TryReadElsewhere());
        // Leaving each using block released its lock.
        Assert.False(rw.IsReadLockHeld || rw.IsWriteLockHeld);
    }
}
