/*
 * Static helpers used across the router: hex-encoded MD5 and SHA-512 digests, URL and date
 * formatting, an image header check, JSON field readers and salted storage paths. Every path
 * builder starts from GenerateUploadDirectory, which hashes the portal, meeting and session ids
 * with their salts into a fanned-out directory tree; the hashes come from GetMd5 and
 * ByteArrayToHexString. All JSON readers follow one pattern: return the typed value when the
 * property exists and converts, otherwise the caller's default. The date helpers write and read
 * UTC text in fixed formats and fall back to the default DateTime when parsing fails.
 */
using System.Text;
using GenericUtilsNet;
using Newtonsoft.Json.Linq;

namespace McuRouter;

public static partial class CMUtils
{
    /// <summary>
    /// Shared by DateTimeToMySql and MySqlToDateTime; the colons are escaped so they stay literal
    /// instead of becoming the culture's time separator.
    /// </summary>
    private const string dateTimeFormat = @"yyyy-MM-dd HH\:mm\:ss";
    /// <summary>
    /// Minute precision, with a literal T between date and time.
    /// </summary>
    private const string apiDateTimeFormat = @"yyyy-MM-dd\THH\:mm";

    /// <summary>
    /// Acts as a whitelist: for arr {1, 2, 3}, value 5 and default 1 the result is 1, while value 2
    /// is returned unchanged.
    /// </summary>
    public static T ForceValidValue<T>(T[] arr, T value, T defaultvalue)
    {
        if (arr.Contains(value))
            return value;

        return defaultvalue;
    }
    
    public static bool CheckPortalExpired(DateTime expirationDate)
    {
        try
        {
            // The default DateTime, which MySqlToDateTime returns for unparseable text, means no
            // expiry.
            if (expirationDate == default(DateTime))
                return false;

            return expirationDate < DateTime.UtcNow;
        }
        catch
        {
            return false;
        }
    }

    public static string ByteArrayToHexString(byte[] data)
    {
        StringBuilder sb = new StringBuilder();
        // Two lowercase hex digits per byte, so a 16-byte MD5 becomes 32 characters and a 64-byte
        // SHA-512 becomes 128.
        for (int i = 0; i < data.Length; i++)
            sb.Append(data[i].ToString("x2"));

        return sb.ToString();
    }

    public static string GetMd5(string input)
    {
        return ByteArrayToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(input)));
    }

    public static string GetMd5File(string destFilename)
    {
        // Opens the file read-only and hashes all of it; the using closes the file even if hashing
        // throws.
        using (var file = System.IO.File.OpenRead(destFilename))
            return GetMd5Stream(file);
    }

    public static string GetMd5Stream(Stream destFilestream)
    {
        return ByteArrayToHexString(System.Security.Cryptography.MD5.HashData(destFilestream));
    }

    public static string ForceUrlWithHttps(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return "";

        if (!url.StartsWith("https://", StringComparison.Ordinal))
            return "https://" + url;

        return url;
    }

    public static string ForceUrlWithoutHttps(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return "";

        // Adds the prefix so Uri can parse a bare host: 'example.org:8443' stays
        // 'example.org:8443', and 'example.org' stays 'example.org' because 443 is the https
        // default port.
        url = ForceUrlWithHttps(url);

        Uri aUri = new Uri(url);
        if (aUri.Port != 443)
            return $"{aUri.Host}:{aUri.Port}";
        else
            return $"{aUri.Host}";
    }

    public static string GetSha512(string input)
    {
        return ByteArrayToHexString(System.Security.Cryptography.SHA512.HashData(Encoding.UTF8.GetBytes(input)));
    }

    public static string DateTimeToMySql(DateTime? dt)
    {
        if (!dt.HasValue)
            return null;

        var d = dt.Value;
        // ToUniversalTime treats a value of Unspecified kind as local time and shifts it.
        d = d.ToUniversalTime();
        return d.ToString(dateTimeFormat);
    }

    public static DateTime MySqlToDateTime(string s)
    {
        DateTime dt;
        try
        {
            // AssumeUniversal reads the text as UTC but returns local time, so the result is
            // converted back; any parse failure yields the default DateTime.
            dt = DateTime.ParseExact(s, dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
            dt = dt.ToUniversalTime();
        }
        catch
        {
            dt = new DateTime();
        }

        return dt;
    }

    public static string DateTimeToApiTime(DateTime? dt)
    {
        if (!dt.HasValue)
            return null;

        var d = dt.Value;
        d = d.ToUniversalTime();

        return d.ToString(apiDateTimeFormat);
    }
    
    public static string RandomString(int maxSize)
    {
        return PasswordGenerator.GenerateRandomPassword(maxSize, maxSize, PasswordGenerationOptions.Alphanumerical);
    }

    public static bool IsValidFacilityId(string? facilityId)
    {
        // Upper-casing lets lowercase ids match RXFacilityId: five groups of five letters or
        // digits joined by dashes, 29 characters in all.
        facilityId = facilityId?.ToUpperInvariant();
        if (facilityId == null)
            return false;
        var match = RXFacilityId().Match(facilityId);
        return match.Success;
    }

    public static int CompareVersion(string v1, string v2)
    {
        // Components compare as numbers, so '1.10' against '1.9' is positive; malformed strings
        // throw from the Version constructor.
        var version1 = new Version(v1);
        var version2 = new Version(v2);
        return version1.CompareTo(version2);
    }

    public static void CheckValidImage(string destPath)
    {
        var headerstring = "";
        using (var reader = new BinaryReader(File.Open(destPath, FileMode.Open)))
        {
            // ReadUInt32 is little-endian, so the low bytes of header are the file's first bytes
            // and the masks keep the first three or two of them; a file shorter than four bytes
            // throws EndOfStreamException.
            var header = reader.ReadUInt32();
            if (header == 0x474E5089) // PNG
                return;
            if (header == 0x38464947) // GIF
                return;
            if ((header & 0x00FFFFFF) == 0x00FFD8FF) // JPEG
                return;
            if ((header & 0x0000FFFF) == 0x00004D42) // BMP
                return;
            headerstring = header.ToString("X8");
        }

        // Reached only when no signature matched; the message carries the header as eight hex
        // digits.
        throw new Exception($"Uploaded document is not a valid image file {destPath} header {headerstring}");
    }

    public static string GenerateServiceAuth(string uri, string randomstring, string mcusecret)
    {
        // An ordinal suffix test chooses the digest: a uri ending in v2 gets a 128-character
        // SHA-512 of uri, random string and secret, and any other uri gets a 32-character MD5 of
        // the same text.
        if (uri.EndsWith("v2", StringComparison.Ordinal))
            return GetSha512(uri + randomstring + mcusecret);
        return GetMd5(uri + randomstring + mcusecret);
    }

    public static string GetExceptionMessages(Exception? e, string msgs = "")
    {
        if (e == null)
            return string.Empty;

        // A non-empty msgs replaces the top exception's message. Inner messages nest in
        // parentheses, so A with inner B with inner C gives 'A (B (C))' after trimming.
        if (msgs == "")
            msgs = e.Message;
        
        if (e.InnerException != null)
            msgs += $" ({GetExceptionMessages(e.InnerException)}) ";

        return msgs.Trim();
    }
    
    public static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
    
    public static string AnonymizeEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return "*";
        var emailParts = email.Split('@');
        if (emailParts.Length < 2)
            return "***";
        var domainParts = emailParts[1].Split('.');
        return (emailParts[0] + "**").Substring(0, 2) + "**@" + (domainParts[0] + "**").Substring(0,2) + "**." + domainParts[domainParts.Length-1];
    }
    
    public static string GenerateUploadDirectory(string portalFqdn, SaltString? portalSalt, string meetingId = "", SaltString? meetingSalt = null, string sessionId = "", SaltString? sessionSalt = null)
    {
        // A null salt adds nothing to the concatenation. The first three hex characters become
        // nested folders, so a hash starting 3fa lands in 3/f/a/<hash>.
        var portalUsernameHash = CMUtils.GetMd5(portalFqdn + portalSalt);
        var base_dir = portalUsernameHash.Substring(0, 1) + @"/" + portalUsernameHash.Substring(1, 1) + @"/" + portalUsernameHash.Substring(2, 1) + @"/" + portalUsernameHash;
        if (!string.IsNullOrEmpty(meetingId))
        {
            var meetingIdHash = CMUtils.GetMd5(meetingId + meetingSalt);
            // The meeting level fans out on the hash's last character, then adds the full hash.
            base_dir += @"/" + meetingIdHash.Substring(meetingIdHash.Length-1, 1) + @"/" + meetingIdHash;
        }

        if (!string.IsNullOrEmpty(sessionId))
            base_dir += @"/" + CMUtils.GetMd5(sessionId + sessionSalt);
        
        return base_dir;
    }
    
    public static string GeneratePdfUploadUrl(string portalFqdn, SaltString portalSalt, string meetingId, SaltString meetingSalt, string hashName)
    {
        // Ids shorter than four characters are rejected before any hashing.
        if (string.IsNullOrEmpty(portalFqdn) || portalFqdn.Length < 4)
            throw new Exception("Empty/Invalid portal FQDN");

        if (string.IsNullOrEmpty(meetingId) || meetingId.Length < 4)
            throw new Exception("Empty/Invalid meetingId");

        // hashName is appended unchanged under share/<portal>/<meeting>.
        return $"share/{GenerateUploadDirectory(portalFqdn, portalSalt, meetingId, meetingSalt)}/{hashName}";
    }

    public static string GenerateLogoBaseUrl(string portalFqdn, SaltString portalSalt)
    {
        if (string.IsNullOrEmpty(portalFqdn) || portalFqdn.Length < 4)
            throw new Exception("Empty/Invalid portal FQDN");
        return $"share/{GenerateUploadDirectory(portalFqdn, portalSalt)}/logo";
    }

    public static string GenerateMp4UploadUrl(string portalFqdn, SaltString portalSalt, string meetingId, SaltString meetingSalt, string sessionId, SaltString sessionSalt)
    {
        if (string.IsNullOrEmpty(portalFqdn) || portalFqdn.Length < 4)
            throw new Exception("Empty/Invalid portal FQDN");

        if (string.IsNullOrEmpty(meetingId) || meetingId.Length < 4)
            throw new Exception("Empty/Invalid meetingId");

        if (string.IsNullOrEmpty(sessionId) || sessionId.Length < 4)
            throw new Exception("Empty/Invalid sessionId");

        var baseDir = GenerateUploadDirectory(portalFqdn, portalSalt, meetingId, meetingSalt);
        // Unlike the other builders, this path has no share/ prefix, and the session hash names
        // the file inside a rec folder.
        return $@"{baseDir}/rec/{CMUtils.GetMd5(sessionId + sessionSalt)}.mp4";
    }

    public static string GenerateUploadBaseUrl(string portalFqdn, SaltString portalSalt, string meetingId, SaltString meetingSalt, string sessionId, SaltString sessionSalt)
    {
        if (string.IsNullOrEmpty(portalFqdn) || portalFqdn.Length < 4)
            throw new Exception("Empty/Invalid portal FQDN");

        if (string.IsNullOrEmpty(meetingId) || meetingId.Length < 4)
            throw new Exception("Empty/Invalid meetingId");

        if (string.IsNullOrEmpty(sessionId) || sessionId.Length < 4)
            throw new Exception("Empty/Invalid sessionId");

        var baseDir = GenerateUploadDirectory(portalFqdn, portalSalt, meetingId, meetingSalt, sessionId, sessionSalt);
        return $@"share/{baseDir}";
    }
    
    public static double? JsonDouble(this JObject jo, string name, double? def = default)
    {
        // A missing name yields def. A present value that cannot be converted makes the cast throw
        // and also yields def, while an explicit JSON null returns null.
        if (jo.Property(name) != null)
        {
            try
            {
                return (double?)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static JObject JsonJObject(this JObject jo, string name, JObject def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                return (JObject)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static JArray JsonJArray(this JObject jo, string name, JArray def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                return (JArray)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static int[] JsonIntArray(this JObject jo, string name, int[] def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                // If any element fails to convert, the whole array is discarded and def is
                // returned; there is no partial result.
                return ((JArray)jo[name]).Select(jv => (int)jv).ToArray();
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static string[] JsonStringArray(this JObject jo, string name, string[] def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                return ((JArray)jo[name]).Select(jv => (string)jv).ToArray();
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static string JsonString(this JObject jo, string name, string def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                return (string)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static string JsonStringNotEmpty(this JObject jo, string name, string def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                // Null and empty strings both fall back to def.
                if (!string.IsNullOrEmpty((string)jo[name]))
                    return (string)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static int JsonInt(this JObject jo, string name, int def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                // An explicit JSON null or non-numeric text throws here and yields def.
                return (int)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static int JsonIntNotEmpty(this JObject jo, string name, int def = default)
    {
        var v = JsonInt(jo, name, def);
    
        // Zero counts as absent: with {"n":0} and def 5 the result is 5.
        if (v == 0) v = def;
    
        return v;
    }
    
    public static DateTime? JsonDateTime(this JObject jo, string name, DateTime? def = default)
    {
        DateTime? v = def;
        try
        {
            // def is kept when the property is missing or the cast throws.
            if (jo.Property(name) != null)
                v = (DateTime?)jo[name];
        }
        catch
        {
        }

        return v;
    }
    
    public static bool JsonBool(this JObject jo, string name, bool def = default)
    {
        if (jo.Property(name) != null)
        {
            try
            {
                return (bool)jo[name];
            }
            catch
            {
            }
        }

        return def;
    }
    
    public static string FilterOpenKey(string key)
    {
        // Keys longer than 40 characters are cut to their first 40; shorter, empty and null keys
        // pass through unchanged.
        if (!string.IsNullOrEmpty(key) && key.Length > 40)
            return key.Substring(0, 40);

        return key;
    }

    public static string GeneratePsk()
    {
        return RandomString(64);
    }
}
