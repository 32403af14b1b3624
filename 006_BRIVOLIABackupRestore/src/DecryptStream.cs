/*
 * CryptoStream in read mode: reading from it pulls bytes from the source and returns them
 * decrypted by the given transform.
 */
using System.IO;
using System.Security.Cryptography;

namespace _BRIVOLIA.BackupRestore
{
    internal class DecryptStream : CryptoStream
    {
        public DecryptStream(System.IO.Stream source, ICryptoTransform cryptoTransform)
            : base(source, cryptoTransform, CryptoStreamMode.Read)
        {
        }
    }
}
