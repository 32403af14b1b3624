/*
 * Holds one Aes instance whose key and IV come from a password. SetPassword must run first;
 * otherwise the footprint and transforms use the random key Aes.Create generated. GetFootPrint
 * turns the key and IV into a 32-bit value. IsValidFoodPrint recomputes that value and compares
 * it, so a stored value can show whether a password matches. Encryptor and Decryptor build
 * transforms from the current key and IV.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace _BRIVOLIA.BackupRestore;

internal class EncryptionSettings
{
    private readonly Aes _aes = Aes.Create();
    internal void SetPassword(string pass)
    {
        if (string.IsNullOrEmpty(pass))
        {
            throw new System.Exception("Password cannot be empty");
        }

        var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        // PBKDF2 with SHA-1 and 1000 iterations. The two GetBytes calls read one output stream in
        // turn, so the key is bytes 0–31 and the IV bytes 32–47. Swapping them would change both.
        var pdb = new Rfc2898DeriveBytes(pass, salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA1);
        _aes.Key = pdb.GetBytes(32);
        _aes.IV = pdb.GetBytes(16);
        _aes.Padding = PaddingMode.PKCS7;
    }

    internal uint GetFootPrint()
    {
        var hashKey = MD5.HashData(_aes.Key);
        // Folds the 16-byte MD5 into 4 bytes: result byte j is h[j]^h[j+4]^h[j+8]^h[j+12], with j
        // = 0 placed highest. For example, h[0]=01, h[4]=02, h[8]=04 and h[12]=08 give 0x0F in the
        // top byte.
        uint hashValKey = (uint)((byte)(hashKey[0] ^ hashKey[4] ^ hashKey[8] ^ hashKey[12]) << 24 |
                       (byte)(hashKey[1] ^ hashKey[5] ^ hashKey[9] ^ hashKey[13]) << 16 |
                       (byte)(hashKey[2] ^ hashKey[6] ^ hashKey[10] ^ hashKey[14]) << 8 |
                       (byte)(hashKey[3] ^ hashKey[7] ^ hashKey[11] ^ hashKey[15]));
        var hashIV = MD5.HashData(_aes.IV);
        uint hashValIV = (uint)((byte)(hashIV[0] ^ hashIV[4] ^ hashIV[8] ^ hashIV[12]) << 24);
        hashValIV |= (uint)((byte)(hashIV[1] ^ hashIV[5] ^ hashIV[9] ^ hashIV[13]) << 16);
        hashValIV |= (uint)((byte)(hashIV[2] ^ hashIV[6] ^ hashIV[10] ^ hashIV[14]) << 8);
        hashValIV |= (byte)(hashIV[3] ^ hashIV[7] ^ hashIV[11] ^ hashIV[15]);

        return (uint)(hashValKey ^ hashValIV ^ 0x12345678u);
    }

    internal bool IsValidFoodPrint(uint l)
    {
        var hashKey = MD5.HashData(_aes.Key);
        uint hashValKey = (uint)((byte)(hashKey[0] ^ hashKey[4] ^ hashKey[8] ^ hashKey[12]) << 24 |
                       (byte)(hashKey[1] ^ hashKey[5] ^ hashKey[9] ^ hashKey[13]) << 16 |
                       (byte)(hashKey[2] ^ hashKey[6] ^ hashKey[10] ^ hashKey[14]) << 8 |
                       (byte)(hashKey[3] ^ hashKey[7] ^ hashKey[11] ^ hashKey[15]));
        var hashIV = MD5.HashData(_aes.IV);
        uint hashValIV = (uint)((byte)(hashIV[0] ^ hashIV[4] ^ hashIV[8] ^ hashIV[12]) << 24);
        hashValIV |= (uint)((byte)(hashIV[1] ^ hashIV[5] ^ hashIV[9] ^ hashIV[13]) << 16);
        hashValIV |= (uint)((byte)(hashIV[2] ^ hashIV[6] ^ hashIV[10] ^ hashIV[14]) << 8);
        hashValIV |= (byte)(hashIV[3] ^ hashIV[7] ^ hashIV[11] ^ hashIV[15]);

        // Same steps as GetFootPrint, repeated here; both must change together or valid values
        // will stop matching.
        return (0x12345678u ^ hashValKey ^ hashValIV) == l;
    }

    /// <summary>
    /// Each access creates a new transform from the current key and IV; the caller owns and
    /// disposes it.
    /// </summary>
    internal ICryptoTransform Encryptor => _aes.CreateEncryptor();
    internal ICryptoTransform Decryptor => _aes.CreateDecryptor();
}
