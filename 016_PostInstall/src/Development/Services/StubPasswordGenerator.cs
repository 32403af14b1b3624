/*
 * Supplies repeatable values so runs give the same results: fixed auth id and password strings,
 * and generated passwords made of one repeated character chosen by the requested option.
 */
namespace PostInstall.Development.Services
{
    using System;
    using PostInstall.Services.PasswordGeneration;
    using GenericUtilsNet;

    /// <summary>
    /// To fix tests we need to have repeatable passwords that matches different requirements
    /// </summary>
    public sealed class StubPasswordGenerator : IPasswordGenerationService
    {
        public string DefaultAuthId()
        {
            return "stub authId";
        }

        public string DefaultPassword()
        {
            return "stub password";
        }

        public string GenerateRandomPassword(int minLen, int maxLen, PasswordGenerationOptions options)
        {
            // The length is always minLen; for example, minLen 4 with Uppercase gives "AAAA".
            var password = new char[minLen];

            // every symbol should match as many requirements as possible
            for (int i = 0; i < password.Length; ++i)
            {
                // Only the five listed values are matched, with Symbols giving a letter like
                // Lowercase; any other value throws NotImplementedException.
                password[i] = options switch
                {
                    PasswordGenerationOptions.Default => '1',
                    PasswordGenerationOptions.Lowercase => 'a',
                    PasswordGenerationOptions.Symbols => 'a',
                    PasswordGenerationOptions.Uppercase => 'A',
                    PasswordGenerationOptions.Digits => '1',
                    _ => throw new NotImplementedException("i give you advice to add handling this case, man"),
                };
            }

            return new string(password);
        }
    }
}
