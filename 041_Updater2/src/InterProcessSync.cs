/*
 * Uses a file held open with no sharing as a lock between processes. While one instance keeps the
 * handle, any other attempt to open the same file fails, so AcquireLock there returns false.
 * Release, Dispose and the finalizer all close the handle, and the file itself stays on disk.
 */
using System.IO;

namespace Updater2
{
    /// <summary>
    /// Class that syncs work between processes through a lock file
    /// </summary>
    internal class InterProcessSync : IDisposable
    {
        private Stream _stream;

        public InterProcessSync(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Try to acquire lock
        /// </summary>
        /// <returns>Result of attempt of acquiring lock</returns>
        public bool AcquireLock()
        {
            if (_stream != null)
            {
                throw new InvalidOperationException("Lock is acquired already");
            }

            try
            {
                // OpenOrCreate creates the file if it is missing. Any open error, including the
                // file being held by another process, is returned as false instead of being
                // thrown.
                _stream = File.Open(Name, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Release lock
        /// </summary>
        public void Release()
        {
            _stream?.Dispose();
            _stream = null;
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// class destructor
        /// </summary>
        ~InterProcessSync()
        {
            Release();
        }

        /// <summary>
        /// File name of the lock file
        /// </summary>
        public string Name { get; private set; }

    }
}
