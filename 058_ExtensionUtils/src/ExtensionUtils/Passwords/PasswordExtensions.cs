/*
 * Manages per-user change markers and salted PBKDF2 secrets. GetPasswordHash chooses SHA-256 or
 * SHA-512 and an iteration count from phone system parameters. It derives a 32-byte hash with a
 * fresh 32-byte salt and packs both through PasswordParams into a string stored as a property or
 * parameter. ValidatePassword unpacks that string, derives again with the stored algorithm, salt
 * and iteration count, and compares the results. Legacy plaintext user passwords are rehashed by
 * UpgradeOldPassword, and a match on a non-preferred algorithm can be reported to the caller for
 * rehashing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Passwords
{
    public static class PasswordExtensions
    {
        /// <summary>
        /// Property holding a per-user GUID string that is replaced whenever ResetUserLastUpdated
        /// runs.
        /// </summary>
        public const string LastUpdatedPropertyName = "LASTUPDATED";
        private const int SaltSizeInBytes = 32;
        private const int HashSizeInBytes = 32;


        public const string OldUserPasswordParam = "SERVICES_ACCESS_PASSWORD";
        public const string UserPasswordHash = "SERVICES_ACCESS_HASH";

        public const string OldPasswordParam = "WEBSERVERPASS";

        public const string AdminPasswordHash = "WEBSERVERHASH";

        // 600,000 iterations
        private static readonly PBDKF2Params DefaultPBDK2Params_SHA256 = new(600000);
        // 210,000 iterations, equivalent to 600,000 iterations of SHA256
        private static readonly PBDKF2Params DefaultPBDK2Params_SHA512 = new(210_000);



        public static string? GetLastUpdated(this DN ext) => ext.GetPropertyValue(LastUpdatedPropertyName);

        /// <summary>
        /// Creates the marker on first read. Without saveIfNeeded the new value is only set on the
        /// object, and the caller must save it.
        /// </summary>
        public static string GetOrInitLastUpdated(this DN ext, bool saveIfNeeded = false)
        {
            var lastUpdated = GetLastUpdated(ext);
            if (string.IsNullOrEmpty(lastUpdated))
            {
                lastUpdated = ResetUserLastUpdated(ext);
                if (saveIfNeeded)
                {
                    ext.Save();
                }
            }
            return lastUpdated;
        }
        public static string ResetUserLastUpdated(this DN ext)
        {
            var lastUpdated = Guid.NewGuid().ToString();
            ext.SetProperty(LastUpdatedPropertyName, lastUpdated);
            return lastUpdated;
        }


        public static bool ValidateUserPassword(this Extension dn, IPhoneSystem phoneSystem, string password)
        {
            return ValidatePassword(phoneSystem, password, SecretType.Password, dn.GetPropertyValue(UserPasswordHash));
        }

        public static void SetUserPassword(this DN dn, IPhoneSystem phoneSystem, string newUserPassword)
        {
            dn.SetProperty(UserPasswordHash, GetPasswordHash(phoneSystem, newUserPassword, SecretType.Password));
        }

        /// <summary>
        /// Returns true only when a legacy plaintext value existed and was rehashed into
        /// UserPasswordHash and removed. Nothing is saved here, so the caller must persist the
        /// extension.
        /// </summary>
        public static bool UpgradeOldPassword(this Extension ext, IPhoneSystem phoneSystem)
        {
            var pwd = ext.GetPropertyValue(OldUserPasswordParam);
            if (!string.IsNullOrEmpty(pwd)) //upgrade old password method with hashed one, delete password parameter
            {
                ext.SetUserPassword(phoneSystem, pwd);
                ext.DeleteProperty(OldUserPasswordParam);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Simulates a password validation to avoid side-channel being able to detect compromised password hashes for users
        /// </summary>
        public static void FakePasswordValidation(this IPhoneSystem phoneSystem, string password, SecretType secretType)
        {
            // Runs the full hash derivation and discards the result, so a missing hash takes about
            // as long as a real check.
            GetPasswordHash(phoneSystem, password, secretType);
        }

        /// <summary>
        /// Validate password against password hash string
        /// </summary>
        /// <param name="weakHashUpdate">If password hash has weak hash, it's updated with new preferred hash algorithm.
        /// Use this parameters to get the new password with the new hash algorithm</param>
        public static bool ValidatePassword(this IPhoneSystem phoneSystem, string password, SecretType secretType, string hashString, Action<string>? weakHashUpdate = null)
        {
            // An empty password is rejected before any hashing, which also keeps GetPasswordHash
            // from throwing in the fake path.
            if (string.IsNullOrEmpty(password)) return false;
            if (string.IsNullOrEmpty(hashString))
            {
                FakePasswordValidation(phoneSystem, password, secretType);
                return false;
            }

            try
            {
                // Malformed Base64 or a truncated record throws here and ends in the catch, which
                // returns false.
                var info = PasswordParams.FromString(hashString);
                byte[]? infoHash = null;
                if (info.Algorithm == HashAlgorithmRef.SHA256)
                {
                    using var pwdAlg = new Rfc2898DeriveBytes(password, info.Salt, info.DerivedBytesIterationCount, HashAlgorithmName.SHA256);
                    // Deriving as many bytes as the stored hash holds lets a stored hash of any
                    // length be checked.
                    infoHash = pwdAlg.GetBytes(info.Hash.Length);
                }
                else if (info.Algorithm == HashAlgorithmRef.SHA512)
                {
                    using var pwdAlg = new Rfc2898DeriveBytes(password, info.Salt, info.DerivedBytesIterationCount, HashAlgorithmName.SHA512);
                    infoHash = pwdAlg.GetBytes(info.Hash.Length);
                }
                else if (info.Algorithm == HashAlgorithmRef.SHA1)
                {
                    using var pwdAlg = new Rfc2898DeriveBytes(password, info.Salt, info.DerivedBytesIterationCount, HashAlgorithmName.SHA1);
                    infoHash = pwdAlg.GetBytes(info.Hash.Length);
                }
                else
                {
                    // Unrecognised algorithm values fail validation.
                    return false;
                }


                var check = infoHash.SequenceEqual(info.Hash);
                // The callback fires only after a successful match, and only when the stored
                // algorithm differs from the preferred one. The caller receives the plaintext and
                // can store a fresh hash made from it.
                if (check && weakHashUpdate != null && info.Algorithm != phoneSystem.GetPreferredHashAlgo())
                {
                    weakHashUpdate(password);
                }
                return check;
            }
            catch
            {
            }
            return false;
        }

        private static HashAlgorithmRef GetPreferredHashAlgo(this IPhoneSystem phoneSystem)
        {
            // An unparseable HASH_ALGORITHM value, or the value 1, selects SHA-256; any other
            // integer is cast straight to the enum.
            if (!int.TryParse(phoneSystem.GetParameterValue("HASH_ALGORITHM"), out var hashInt) || hashInt == 1)
                return HashAlgorithmRef.SHA256;
            return (HashAlgorithmRef)hashInt;
        }

        public static string GetPasswordHash(this IPhoneSystem phoneSystem, string newPassword, SecretType secretType)
        {
            var preferredHashAlgo = phoneSystem.GetPreferredHashAlgo();

            // API keys and other non-password secrets keep this 10,000 iteration count; only
            // SecretType.Password reads the configured count.
            int iterationCount = 10_000;
            if (preferredHashAlgo == HashAlgorithmRef.SHA512)
            {
                if (secretType == SecretType.Password)
                {
                    // TryParse writes 0 into iterationCount on failure, and the default is then
                    // used instead; a parsed value is raised to at least 100,000. Example: a
                    // setting of 50000 yields 100,000, a setting of 300000 stays 300,000, and no
                    // setting yields 210,000.
                    iterationCount = int.TryParse(phoneSystem.GetParameterValue("HASH_PBDKF2_ITERATIONS_SHA512"), out iterationCount) ?
                        Math.Max(100_000, iterationCount) :
                        DefaultPBDK2Params_SHA512.Iterations;
                }
                return GetPasswordHashPBDKF2_SHA512(new PBDKF2Params(iterationCount), newPassword);
            }

            // Every preferred algorithm other than SHA-512 falls through to SHA-256 here; with no
            // setting, a password gets 600,000 iterations.
            if (secretType == SecretType.Password)
            {
                iterationCount = int.TryParse(phoneSystem.GetParameterValue("HASH_PBDKF2_ITERATIONS"), out iterationCount) ?
                    Math.Max(100_000, iterationCount) :
                    DefaultPBDK2Params_SHA256.Iterations;
            }
            return GetPasswordHashPBDKF2_SHA256(new PBDKF2Params(iterationCount), newPassword);
        }

        private static string GetPasswordHashPBDKF2_SHA512(PBDKF2Params pbdkf2Params, string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword)) throw new ArgumentException("Can't get hash from empty password", nameof(newPassword));

            var iterCount = pbdkf2Params.Iterations;
            // The constructor that takes a salt size generates a random salt, which is read back
            // from Salt after the hash is derived.
            using (var hmac = new Rfc2898DeriveBytes(newPassword, SaltSizeInBytes, iterCount, HashAlgorithmName.SHA512))
            {
                byte[] hashBytes = hmac.GetBytes(HashSizeInBytes);
                byte[] saltBytes = hmac.Salt;
                var passwordParams = new PasswordParams
                {
                    Algorithm = HashAlgorithmRef.SHA512,
                    Hash = hashBytes,
                    Salt = saltBytes,
                    DerivedBytesIterationCount = iterCount
                };
                return passwordParams.ToString();
            }
        }

        /// <summary>
        /// Always uses SHA-256 with 600,000 iterations, whatever the phone system settings are.
        /// </summary>
        public static string GetDefaultPasswordHash(string newPassword)
        {
            // Generate a hash for newPassword using the efault parameters
            return GetPasswordHashPBDKF2_SHA256(DefaultPBDK2Params_SHA256, newPassword);
        }

        public static string GetPasswordHashPBDKF2_SHA256(PBDKF2Params pbdkf2Params, string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword)) throw new ArgumentException("Can't get hash from empty password", nameof(newPassword));

            var iterCount = pbdkf2Params.Iterations;
            // Same packing as the SHA-512 path; only the algorithm tag and the hash function
            // differ.
            using (var hmac = new Rfc2898DeriveBytes(newPassword, SaltSizeInBytes, iterCount, HashAlgorithmName.SHA256))
            {
                byte[] hashBytes = hmac.GetBytes(HashSizeInBytes);
                byte[] saltBytes = hmac.Salt;
                var passwordParams = new PasswordParams
                {
                    Algorithm = HashAlgorithmRef.SHA256,
                    Hash = hashBytes,
                    Salt = saltBytes,
                    DerivedBytesIterationCount = iterCount
                };
                return passwordParams.ToString();
            }
        }
    }
}
