/*
 * CryptoStream in write mode: bytes written are encrypted and passed on to the wrapped stream,
 * despite the parameter name.
 */
using System.IO;
using System.Security.Cryptography;

namespace _BRIVOLIA.BackupRestore
{
    internal class EncryptStream : CryptoStream
    {
        public EncryptStream(System.IO.Stream source, ICryptoTransform cryptoTransform)
            : base(source, cryptoTransform, CryptoStreamMode.Write)
        {
        }
    }
}
