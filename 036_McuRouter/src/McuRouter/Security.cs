/*
 * Cleans user-supplied strings by deleting characters that fall outside a per-field allowed set,
 * using the generated Security patterns. Every sanitizer returns null for null input; some then
 * trim, lowercase or shorten the result.
 */
namespace McuRouter
{
    public partial class Security
    {
        public static string? SanitizeParanoidString(string v, int maxLen = 0)
        {
            if (v == null) return null;
            v = SanitizeParanoid().Replace(v, "");
            // Truncation comes after removal, so maxLen counts only kept characters; zero or less
            // means no limit.
            if (maxLen > 0 && v.Length > maxLen) v = v.Substring(0, maxLen);
            return v;
        }
        
        public static string? SanitizeSimpleHost(string v)
        {
            if (v == null) return null;
            return RXSimpleHost().Replace(v, "")?.ToLowerInvariant();
        }

        public static string? SanitizeSimpleString(string v, int maxLen = 0)
        {
            if (v == null) return null;
            v = RXSimpleString().Replace(v, "")?.Trim();
            if (maxLen > 0 && v.Length > maxLen) return v.Substring(0, maxLen);
            return v;
        }

        public static string? SanitizeEmailString(string? email)
        {
            if (email == null) return null;
            return SanitizeEmail().Replace(email?.ToLowerInvariant(), "");
        }

        public static string? SanitizeLogoString(string? logo)
        {
            if (logo == null) return null;
            return RXLogoString().Replace(logo, "");
        }

        public static string? SanitizeTimezoneString(string v)
        {
            if (v == null) return null;
            return RXTimezone().Replace(v, "")?.Trim();
        }

        public static string? SanitizeTokenString(string v)
        {
            if (v == null) return null;
            return RXToken().Replace(v, "")?.Trim();
        }

        public static string? SanitizeUrlString(string v)
        {
            try
            {
                if (v == null) return null;
                v = v.ToLowerInvariant();
                if (!v.StartsWith("http", StringComparison.Ordinal))
                    v = "http://" + v;
                return (new Uri(v)).ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string? SanitizeExtension(string? v)
        {
            if (v == null) return null;
            // The input is cut to six characters before filtering, so '12a345678' becomes '12a345'
            // and returns '12345'.
            if (v.Length > 6) v = v.Substring(0, 6);
            return new string(Array.FindAll(v.ToCharArray(), c => (char.IsNumber(c))));
        }

        public static string SanitizeVersion(string v)
        {
            try
            {
                // Drops everything from the first slash: '1.2.3/beta' gives '1.2.3', and text that
                // Version cannot parse gives an empty string.
                var versionText = (v + "/").Split('/')[0];
                var version = new Version(versionText);
                return version.ToString();
            }
            catch (Exception)
            {
            }

            return "";
        }
    }
}
