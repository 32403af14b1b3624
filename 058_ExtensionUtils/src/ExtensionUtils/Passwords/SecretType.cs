/*
 * Kinds of secret; Password is the default value zero.
 */
namespace ExtensionUtils.Passwords
{
    public enum SecretType
    {
        Password = 0,
        APIKey   = 1,
        Generic,
    }
}
