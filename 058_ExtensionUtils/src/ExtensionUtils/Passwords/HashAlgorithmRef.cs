/*
 * Hash algorithm identifiers with explicit numbers, so stored values keep their meaning.
 */
namespace ExtensionUtils.Passwords
{
    public enum HashAlgorithmRef
    {
        SHA256 = 0,
        SHA1 = 1,
        Argon2 = 2,
        SHA512 = 3
    }
}
