/*
 * Exposes the static PasswordGenerator calls through an injectable service. Each method passes its
 * arguments straight through and returns the result unchanged.
 */
using GenericUtilsNet;

namespace PostInstall.Services.PasswordGeneration;

internal sealed class PasswordGenerationService : IPasswordGenerationService
{
    public string DefaultAuthId()
    {
        return PasswordGenerator.DefaultAuthId();
    }

    public string DefaultPassword()
    {
        return PasswordGenerator.DefaultPassword();
    }

    public string GenerateRandomPassword(int minLen, int maxLen, PasswordGenerationOptions options)
    {
        return PasswordGenerator.GenerateRandomPassword(minLen, maxLen, options);
    }
}
