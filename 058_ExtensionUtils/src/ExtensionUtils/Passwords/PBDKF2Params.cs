/*
 * Carries the PBKDF2 iteration count passed to the hashing routines.
 */
namespace ExtensionUtils.Passwords
{
    public record PBDKF2Params(int Iterations)
    {
    }
}
