/*
 * Creates the customer portal API key. A 32-character random password is hashed as an API key and
 * stored as a phone system parameter, and the plaintext is returned only to the caller; checks a
 * key given back against that hash.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Passwords
{
    public static class CustomerPortalSecurity
    {
        public const string CustomerPortalHash = "CUSTOMER_PORTAL_API_KEY_HASH_2";

        private static void SetPassword(this IPhoneSystem phoneSystem, string newPassword)
        {

            phoneSystem.SetParameter(CustomerPortalHash,
                PasswordExtensions.GetPasswordHash(phoneSystem, newPassword, SecretType.APIKey));
        }


        /// <summary>Checks a key against the stored hash (a weak hash is stored again in the preferred form).</summary>
        public static bool CheckPassword(IPhoneSystem phoneSystem, string password) =>
            phoneSystem.ValidatePassword(password, SecretType.APIKey, phoneSystem.GetParameterValue(CustomerPortalHash),
                pwd => SetPassword(phoneSystem, pwd));

        public static string Generate(IPhoneSystem phoneSystem)
        {
            var password = PasswordGenerator.GenerateRandomPassword(32, 32, PasswordGenerationOptions.AZ);
            SetPassword(phoneSystem, password);
            return password;
        }

    }


}
