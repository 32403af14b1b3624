/*
 * Normalizes and compares phone numbers. StripNonDigits feeds TelephoneMatches, which compares two
 * numbers either exactly or by their tails. TelephoneContainsValidChars checks the allowed
 * character set. NormalizePhoneNumber keeps only "+" and digits, then rewrites the international
 * prefix and trims the length according to NumberOptions.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Integration.Crm.Engine
{
    internal static class PhoneMatcher
    {
        /// <summary>
        /// Keeps ASCII digits and "*", "#" and "+". For example, "+1 (555) 010-0000" becomes
        /// "+15550100000". A null input throws at the foreach.
        /// </summary>
        public static string StripNonDigits(string input)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsAsciiDigit(c) || c == '*' || c == '#' || c == '+')
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Both numbers are stripped first, and any side that is empty before or after stripping
        /// gives false. A non-exact match asks whether the stripped contact number ends with the
        /// last maxCompareLength characters of the stripped telephone. With length 9, "020 7946
        /// 0000" gives the tail "079460000", which "+44 20 7946 0000" ends with, so the result is
        /// true. A length of 0 gives an empty tail, so any non-empty pair matches.
        /// </summary>
        public static bool TelephoneMatches(string contactNumber, string telephone, bool exactMatch, int maxCompareLength)
        {
            if (string.IsNullOrEmpty(telephone) || string.IsNullOrEmpty(contactNumber))
                return false;
            var telephoneDigitOnly = StripNonDigits(contactNumber)!;
            var contactNumberDigitOnly = StripNonDigits(telephone)!;

            if (string.IsNullOrEmpty(contactNumberDigitOnly) || string.IsNullOrEmpty(telephoneDigitOnly))
                return false;

            if (exactMatch == true)
                return telephoneDigitOnly == contactNumberDigitOnly;
            else
            {
                var telephoneEnd = contactNumberDigitOnly.Length > maxCompareLength ? contactNumberDigitOnly[^maxCompareLength..] : contactNumberDigitOnly;
                return telephoneDigitOnly.EndsWith(telephoneEnd, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Removes every run of allowed characters and then trims. Only whitespace may remain, so
        /// "555 1234" is true and an empty input is also true. A null input throws.
        /// </summary>
        public static bool TelephoneContainsValidChars(string contactNumber)
        {
            var pattern = @"[+0-9#*()-]+";
            Regex rgx = new Regex(pattern, RegexOptions.Compiled);
            if (string.IsNullOrEmpty(rgx.Replace(contactNumber, string.Empty).Trim()))
                return true;

            return false;
        }

        public static string NormalizePhoneNumber(string input, NumberOptions options, EscapedExpressionEvaluator expressionEvaluator)
        {
            var output = input;
            // This filter drops "*" and "#", unlike StripNonDigits. When options is null, this is
            // the only change made.
            output = Regex.Replace(output, @"[^+0-9]+", string.Empty, RegexOptions.Compiled);

            if (options != null)
            {
                switch (options.Prefix)
                {
                    case InternationalPrefix.Off:
                        // A leading "00" is dropped only when the string is longer than five
                        // characters. For example, "00442079460000" becomes "442079460000".
                        if (output.StartsWith('+'))
                            output = output[1..];
                        else if (output.StartsWith("00", StringComparison.Ordinal) && output.Length > 5)
                            output = output[2..];
                        break;

                    case InternationalPrefix.Plus:
                        // Under the same length rule, "00442079460000" becomes "+442079460000".
                        if (output.StartsWith("00", StringComparison.Ordinal) && output.Length > 5)
                            output = $"+{output[2..]}";
                        break;

                    case InternationalPrefix.Zeros:
                        // "+442079460000" becomes "00442079460000", with no length check.
                        if (output.StartsWith('+'))
                            output = $"00{output[1..]}";
                        break;

                    case InternationalPrefix.AsIs:
                        break;

                    default:
                        throw new ArgumentException($"Unknown Prefix option: {options.Prefix}");
                }

                if (!string.IsNullOrEmpty(options.MaxLength))
                {
                    // MaxLength is an expression and must evaluate to integer text, otherwise
                    // int.Parse throws. The last len characters are kept: len 10 turns
                    // "+442079460000" into "2079460000". A len of zero or less leaves the number
                    // unchanged.
                    var len = int.Parse(expressionEvaluator.ParseExpression(options.MaxLength, false).ToString());
                    if (len > 0 && output.Length > len)
                        output = output[^len..];
                }

            }
            return output;
        }
    }
}
