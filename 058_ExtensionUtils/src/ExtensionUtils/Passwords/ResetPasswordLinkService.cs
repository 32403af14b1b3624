/*
 * Issues and checks password-reset links. A JSON record of user name, email and last-update stamp
 * is encrypted by a time-limited data protector, and the key is appended to the local and external
 * web origins. Checking a key decrypts it and requires the record to still match the extension, so
 * changing the extension's email or stamp voids every outstanding link. The instance protector and
 * the static GenerateLink path come from the same factory, so both use the same application name
 * and purpose string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;

using Autofac;

using GenericUtilsNet;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

using SOLLAVEX.Configuration;

namespace ExtensionUtils.Passwords;

public class ResetPasswordLinkService : IResetPasswordLinkService
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<ResetPasswordLinkService> _logger;
    /// <summary>
    /// Built once in the constructor and reused by every GenerateLinks and TryGetUserNameFromKey
    /// call on this instance.
    /// </summary>
    private readonly ITimeLimitedDataProtector _protector;
    private const int DefaultHours = 24;
    private const int MaxHours = 72;
    private const string ProtectorName = "PasswordReset";
    private const string ProtectorPupros = "PasswordReset.V1";

    public ResetPasswordLinkService(IPhoneSystem phoneSystem, ILogger<ResetPasswordLinkService> logger)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _protector = CreateITimeLimitedDataProtector();
    }

    /// <summary>
    /// On Windows the key ring lives in a fixed directory under the system profile, so keys persist
    /// across restarts; on other platforms only the application name is set. The purpose string
    /// ties payloads to this protector, and the time-limited wrapper stores an expiry inside each
    /// key.
    /// </summary>
    private static ITimeLimitedDataProtector CreateITimeLimitedDataProtector()
    {
        IDataProtectionProvider provider;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            provider = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(Environment.SystemDirectory, @"config\systemprofile\AppData\Local\ASP.NET\DataProtection")), actions =>
            {
                actions.SetApplicationName(ProtectorName);
            });
        }
        else
        {
            provider = DataProtectionProvider.Create(ProtectorName);
        }

        var protector = provider.CreateProtector(ProtectorPupros);

        return protector.ToTimeLimitedDataProtector();
    }

    /// <summary>
    /// Builds a fresh protector and always uses the 24-hour default, not the configured lifetime.
    /// The caller's lastUpdate must equal the extension's current stamp, or TryGetUserNameFromKey
    /// will reject the link.
    /// </summary>
    public static string GenerateLink(string userName, string email, string origin, string lastUpdate)
    {
        ITimeLimitedDataProtector protector = CreateITimeLimitedDataProtector();

        var message = new ResetPasswordData
        {
            Email = email,
            LastUpdated = lastUpdate,
            Username = userName,
        };

        string payload = JsonSerializer.Serialize(message);
        string securityKey = protector.Protect(payload, lifetime: TimeSpan.FromHours(DefaultHours));

        return BuildLink(origin, securityKey);
    }

    public (string?, string) GetLocalExternalOrigins(Extension ext)
    {
        string local = _phoneSystem.GetRequiredParameterValue("WEB_ROOT_LOCAL_SEC");

        string? myPhoneTemplateInfo = ext.GetPropertyValue("MYPHONETEMPLATEINFO");
        if (!string.IsNullOrEmpty(myPhoneTemplateInfo))
        {
            try
            {
                string? myPhoneLocalIp = SafeXDocument.Parse(myPhoneTemplateInfo).Root
                    ?.Element("LocalInterface")?.Value;
                if (!string.IsNullOrEmpty(myPhoneLocalIp))
                {
                    var localUri = new UriBuilder(local);
                    if (localUri.Host != myPhoneLocalIp)
                    {
                        localUri.Host = myPhoneLocalIp;
                        local = localUri.Uri.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error generate links");
            }
        }
        string external = _phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC");
        return (local.TrimEnd('/'), external.TrimEnd('/'));
    }

    public (string, string?) GenerateLinks(string userName)
    {
        if (!int.TryParse(_phoneSystem.GetParameterValue("RESET_PASSWORD_LINK_VALID_HOURS"), out int resetPasswordLinkValidHours))
        {
            resetPasswordLinkValidHours = DefaultHours;
        }

        using var dn = _phoneSystem.GetDNByNumber(userName);

        if (dn is not Extension ext)
            throw new Exception("User not found");

        var (localOrigin, externalOrigin) = GetLocalExternalOrigins(ext);

        string lastUpdated = ext.GetOrInitLastUpdated(saveIfNeeded: true);

        var message = new ResetPasswordData
        {
            Email = ext.EmailAddress,
            LastUpdated = lastUpdated,
            Username = userName,
        };

        string payload = JsonSerializer.Serialize(message);

        // The lifetime is the configured hours capped at MaxHours. For example, 100 becomes 72 and
        // 10 stays 10; a missing or non-numeric setting fell back to 24 above.
        string securityKey = _protector.Protect(payload, lifetime: TimeSpan.FromHours(Math.Min(MaxHours, resetPasswordLinkValidHours)));
        // An empty origin is passed back as it is instead of as a link. Both links carry the same
        // key.
        string? localLink = localOrigin, externalLink = externalOrigin;

        if (!string.IsNullOrEmpty(localOrigin))
        {
            localLink = BuildLink(localOrigin, securityKey);
        }

        if (!string.IsNullOrEmpty(externalOrigin))
        {
            externalLink = BuildLink(externalOrigin, securityKey);
        }

        return (localLink!, externalLink);
    }

    private static string BuildLink(string origin, string securityKey)
    {
        origin = $"{origin}/#/reset?key={securityKey}";
        return origin;
    }

    /// <summary>
    /// Returns true only if the key decrypts within its lifetime, names an existing extension, and
    /// carries a stamp and email equal to the current ones. Any exception, including expiry or
    /// tampering, yields false with a null name.
    /// </summary>
    public bool TryGetUserNameFromKey(string key, [NotNullWhen(true)] out string? userName)
    {
        try
        {
            string resetPasswordKey = _protector.Unprotect(key);

            var rpd = JsonSerializer.Deserialize(resetPasswordKey, ResetPasswordDataJsonContext.Default.ResetPasswordData) ??
                throw new ArgumentException("key");

            userName = rpd.Username ?? throw new ArgumentException("Username");

            using var dn = _phoneSystem.GetDNByNumber(userName);

            if (!(dn is Extension ext))
                throw new Exception("User not found");

            if (rpd.LastUpdated != ext.GetLastUpdated())
                throw new ArgumentException("LastUpdated");

            if (rpd.Email != ext.EmailAddress)
                throw new ArgumentException("Email");

            return true;
        }
        catch
        {
            userName = null;
            return false;
        }
    }
}
