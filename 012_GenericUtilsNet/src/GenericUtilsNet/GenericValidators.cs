/*
 * String checks for network, phone and contact input, built on source-generated regexes,
 * IPAddress, Uri and an email validation library. The Is* methods answer with a bool, though the
 * regex-only checks hand null straight to IsMatch, which throws. ParseDomainOrIpWithPort splits an
 * optional trailing port off a host or IP and brackets IPv6 addresses. The Invalid* and sanitizing
 * patterns find or remove disallowed characters, while the anchored ones validate whole strings.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using EmailValidation;

namespace GenericUtilsNet
{
    public static partial class GenericValidators
    {
        public const int MACLength = 12;
        public const int MaxEmailLength = 254;
        public const int MaxPhoneNumberLength = 50;

        /// <summary>
        /// Matches one character outside the phone set of digits, whitespace and + ( ) * - . #.
        /// </summary>
        [GeneratedRegex(@"[^\+()\*\-\.\#\s0-9]", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex InvalidPhoneNumberChars();

        /// <summary>
        /// Anchored with *, so the empty string matches too.
        /// </summary>
        [GeneratedRegex(@"^[\+()\*\-\.\#\s0-9]*$", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex PhoneNumberRegex();

        [GeneratedRegex(@"^[a-zA-Z0-9+*._]*$", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex ExtenalNumberRegex();

        /// <summary>
        /// \p{C} covers control, format, private-use, surrogate and unassigned code points, so tabs
        /// and newlines are removed too.
        /// </summary>
        [GeneratedRegex(@"\p{C}+", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex SanitizePrintable();

        /// <summary>
        /// The lookbehind rejects any match whose last character is \n or \r.
        /// </summary>
        [GeneratedRegex(@"\p{C}+(?<!\n|\r)", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex SanitizePrintableWithNR();

        [GeneratedRegex(@"[^a-zA-Z0-9+*]", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex InvalidDIDChars();

        [GeneratedRegex(@"[^0-9+*]", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex InvalidE164Chars();

        /// <summary>
        /// A plus, a nonzero leading digit and 2 to 15 digits in all: "+14155550123" passes, while
        /// "+0123" and "14155550123" fail.
        /// </summary>
        [GeneratedRegex(@"^\+[1-9][0-9]{1,14}$", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex E164Validation();

        [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+.[0-9]+$", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex SimpleIPV4();

        /// <summary>
        /// Optional minus and digits only, so "+5", " 5" and "" fail before parsing.
        /// </summary>
        [GeneratedRegex(@"^\-?[0-9]+$", RegexOptions.Compiled)]
        public static partial System.Text.RegularExpressions.Regex ValidRange();

        public static bool IsValidMAC(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
            {
                return false;
            }
            // Exactly 12 hex digits without separators, so "00:1A:2B:3C:4D:5E" fails on length.
            if (macAddress.Length == MACLength)
            {
                return macAddress.All(x => "0123456789ABCDEFabcdef".Contains(x));
            }
            return false;
        }

        public static bool IsValidRange(string stringValue, long min, long max)
        {
            var value = stringValue ?? "";
            // Digits that overflow long fail TryParse; bounds are inclusive, so ("-5", -5, 5) is
            // true, and null is treated as empty and rejected.
            if (ValidRange().IsMatch(value) is false || !long.TryParse(value, out var parsedValue))
            {
                return false;
            }
            if (parsedValue < min || parsedValue > max)
            {
                return false;
            }
            return true;
        }

        public static bool IsValidIP(string value)
        {
            if (IPAddress.TryParse(value, out var val) is false)
            {
                return false;
            }
            // Simple ip address validation (because .NET's crap) versus Cisco's requirements
            return val.AddressFamily != AddressFamily.InterNetwork || SimpleIPV4().IsMatch(value.Trim());
        }

        public static bool IsValidSubnetMask(string value)
        {
            if (!IPAddress.TryParse(value, out var ip) || !IsSubnetMask(ip))
            {
                return false;
            }
            return true;
        }

        private static bool IsSubnetMask(IPAddress ip)
        {
            var bytes = ip.GetAddressBytes();
            bool isZeroPartStarted = false;
            for (int i = 3; i >= 0; i--)
            {
                for (int j = 0; j < 8; j++)
                {
                    var oneBit = ((bytes[i] >> j) & 1) == 1;
                    if (isZeroPartStarted && !oneBit) // try find 0 after ones
                    {
                        return false;
                    }
                    isZeroPartStarted = oneBit;
                }
            }
            return true;
        }

        public static bool IsValidEmail(this string email, int maxLength = MaxEmailLength)
        {
            if (email is null) return false;
            if (email.Length > maxLength)
            {
                return false;
            }
            return EmailValidator.Validate(email, allowTopLevelDomains: true, allowInternational: true);
        }

        public static string SanitizePrintableCharacters(string src)
        {
            return SanitizePrintable().Replace(src, string.Empty);
        }

        public static bool IsValidPhone(string phoneNumber)
        {
            return PhoneNumberRegex().IsMatch(phoneNumber) && phoneNumber.Length <= MaxPhoneNumberLength;
        }

        public static bool IsValidExternalNumber(string phoneNumber)
        {
            return ExtenalNumberRegex().IsMatch(phoneNumber) && phoneNumber.Length <= MaxPhoneNumberLength;
        }

        public static bool IsAbsoulteHTTPUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    return false;

                // Relative or malformed strings make the constructor throw, which the catch turns
                // into false; ftp URLs parse but fail the scheme test.
                var uri = new Uri(url);
                return uri.IsAbsoluteUri  && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
            catch
            {
                return false;
            }
        }

        public static (string domainOrIp, ushort? port)? ParseDomainOrIpWithPort(string urlWithPort)
        {
            var domainOrIp = urlWithPort;
            ushort? port = null;
            // A string that is already a valid host name or IP, such as "example.com" or "::1",
            // skips splitting and keeps a null port.
            if (Uri.CheckHostName(urlWithPort) == UriHostNameType.Unknown) // CheckHostName uses IdnHost.GetASCII
            {
                // Splitting on the last colon, "example.com:8080" gives ("example.com", 8080),
                // while "example.com:70000" fails ushort parsing and returns null.
                var indexOfSemiColon = urlWithPort.LastIndexOf(':');
                if (indexOfSemiColon > -1) // domain or ip with port
                {
                    var withoutPort = urlWithPort[..indexOfSemiColon];
                    if (Uri.CheckHostName(withoutPort) == UriHostNameType.Unknown)
                        return null;
                    var portStr = urlWithPort.AsSpan()[(indexOfSemiColon + 1)..];
                    if (ushort.TryParse(portStr, out ushort parsedPort) is false)
                        return null;
                    port = parsedPort;
                    domainOrIp = withoutPort;
                }
                else 
                    return null;
            }

            // Wrapping uses the parsed address's text, so "0:0:0:0:0:0:0:1" becomes "[::1]".
            if (IPAddress.TryParse(domainOrIp, out var ipAddr) && ipAddr.AddressFamily == AddressFamily.InterNetworkV6) // (https://datatracker.ietf.org/doc/html/rfc2732#section-3) statement that addresses must be netedted in brackets.
                domainOrIp = $"[{ipAddr}]"; // we should not add brackets in TryParse scenarios, since dotnet does not accept such ipv6 ip addresses

            return new(domainOrIp, port);
        }

        public static bool IsE164(this string number)
        {
            return E164Validation().IsMatch(number);
        }
    }
}
