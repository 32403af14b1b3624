/*
 * Cross-process lock held as an exclusive file handle: AcquireLock opens the named file with no
 * sharing, so other opens of it fail until Release closes the handle. Dispose and the finalizer
 * both release it; the file itself stays on disk.
 */
using System;
using System.IO;

namespace GenericUtilsNet
{
    public class InterProcessSync : IDisposable
    {
        private Stream _stream;
        public string Name { get; private set; }

        public InterProcessSync(string name)
        {
            Name = name;
        }

        public bool AcquireLock()
        {
            // Calling AcquireLock twice without Release throws rather than returning false.
            if (_stream != null)
                throw new InvalidOperationException("Lock is acquired already");

            try
            {
                _stream = File.Open(Name, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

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

        ~InterProcessSync()
        {
            Release();
        }
    }
}
