using System;
using System.Linq;
using System.Security.Cryptography;

namespace GenericUtilsNet
{
    /// <summary>Random passwords, ids and PINs (cryptographic random source), and the password policy.</summary>
    public static class PasswordGenerator
    {
        public const string LowercaseChars = "abcdefghijklmnopqrstuvwxyz";
        public const string UppercaseChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public const string DigitChars = "0123456789";
        public const string SymbolChars = "!#$%()*+,-.:;=?@[]^_{}~";
        public const int MinPasswordLength = 10;
        public const int MaxPasswordLength = 50;

        /// <summary>
        /// A password of a random length between the two lengths (both included), made of the
        /// character classes in <paramref name="options"/>, each class present at least once.
        /// </summary>
        public static string GenerateRandomPassword(int minimumLengthPass, int maximumLengthPass, PasswordGenerationOptions options = PasswordGenerationOptions.Default)
        {
            if (minimumLengthPass < 0 || maximumLengthPass < minimumLengthPass)
                throw new ArgumentOutOfRangeException(nameof(maximumLengthPass));
            var length = RandomNumberGenerator.GetInt32(minimumLengthPass, maximumLengthPass + 1);

            var classes = new[]
            {
                (PasswordGenerationOptions.Lowercase, LowercaseChars),
                (PasswordGenerationOptions.Uppercase, UppercaseChars),
                (PasswordGenerationOptions.Digits, DigitChars),
                (PasswordGenerationOptions.Symbols, SymbolChars),
            };
            var chosen = classes.Where(c => options.HasFlag(c.Item1)).Select(c => c.Item2).ToList();
            if (chosen.Count == 0)
                chosen.AddRange(new[] { LowercaseChars, UppercaseChars, DigitChars });
            var all = string.Concat(chosen);

            var password = new char[length];
            for (int i = 0; i < length; i++)
                password[i] = Pick(all);
            // one character of each class, at distinct random places
            var places = Enumerable.Range(0, length).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray();
            for (int i = 0; i < chosen.Count && i < length; i++)
                password[places[i]] = Pick(chosen[i]);
            if (length > 0 && options.HasFlag(PasswordGenerationOptions.StartWithUppercase))
            {
                // the upper case letter goes first; the character it replaces keeps its class
                var upper = Array.FindIndex(password, char.IsUpper);
                if (upper > 0)
                    (password[0], password[upper]) = (password[upper], password[0]);
                else if (upper < 0)
                    password[0] = Pick(UppercaseChars);
            }
            return new string(password);
        }

        /// <summary>A SIP authentication id: 10 lower case letters and digits.</summary>
        public static string DefaultAuthId() => GenerateRandomPassword(10, 10, PasswordGenerationOptions.Lowercase | PasswordGenerationOptions.Digits);

        /// <summary>A password that meets <see cref="IsPasswordValid"/>.</summary>
        public static string DefaultPassword() => GenerateRandomPassword(12, 12, PasswordGenerationOptions.AlphaNumeric);

        /// <summary>The web password of a desk phone.</summary>
        public static string Deskphone() => GenerateRandomPassword(MinPasswordLength, MinPasswordLength, PasswordGenerationOptions.AlphaNumeric);

        /// <summary>A voice mail PIN: 4 digits.</summary>
        public static string Pin() => GenerateRandomPassword(4, 4, PasswordGenerationOptions.Digits);

        /// <summary>A file name (without extension) that is unlikely to exist already.</summary>
        public static string RandomFilename() => GenerateRandomPassword(16, 16, PasswordGenerationOptions.Lowercase | PasswordGenerationOptions.Digits);

        /// <summary>
        /// The password policy: 10 to 50 characters with at least one digit, one upper case and
        /// one lower case letter.
        /// </summary>
        public static bool IsPasswordValid(string password)
        {
            return password != null && password.Length <= MaxPasswordLength && IsPasswordStrong(password);
        }

        /// <summary>At least 10 characters with a digit, an upper case and a lower case letter.</summary>
        public static bool IsPasswordStrong(string password)
        {
            return password != null && password.Length >= MinPasswordLength
                && password.Any(char.IsDigit) && password.Any(char.IsUpper) && password.Any(char.IsLower);
        }

        private static char Pick(string chars) => chars[RandomNumberGenerator.GetInt32(chars.Length)];
    }
}
