/*
 * Registers phones and multi-line devices with the remote provisioning service and validates the
 * access keys those devices later present. A register call picks or creates a key, then sends a
 * GET request that carries the MAC, the vendor and a callback URL built from the user and the key.
 * It then records the result: the key and its expiry are stored only on success, and the outcome
 * goes to the event log. Registration and unregistration share one semaphore, so only a limited
 * number of service requests run at once across the whole instance.
 */
using GenericUtilsNet;
using ExtensionUtils;
using _BRIVOLIA.Mail;
using Microsoft.Extensions.Logging;
using static SOLLAVEX.Configuration.PhoneSystem;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using static SOLLAVEX.Configuration.Templates.TemplatesFactory;
using static _BRIVOLIA.Mail.MailTemplateSender;

namespace SOLLAVEX.Configuration.Templates;

/// <summary>
/// Performs RPS registration. Supports concurrent RPS requests.
/// </summary>
public sealed class RpsService(
    ILogger<RpsService> logger,
    IPhoneSystem PhoneSystem,
    _BRIVOLIA.Mail.IMailSenderService MailSender,
    System.Net.Http.IHttpClientFactory HttpClientFactory)
    : IRpsService, IDisposable
{
    private readonly ILogger<RpsService> log = logger;
    private readonly IPhoneSystem phoneSystem = PhoneSystem;
    private readonly _BRIVOLIA.Mail.IMailSenderService mailSender = MailSender;
    private readonly System.Net.Http.IHttpClientFactory httpClientFactory = HttpClientFactory;

    // RPS server authorization properties
    private static readonly string qwer;
    private static readonly string Authorization;

    // Restrict concurrent RPS requests. Configurable by adding an advanced parameter
    // RPS_THROTTLE to the system.
    private const int DEFAULT_RPS_THROTTLE = 25;
    /// <summary>
    /// The limit is read once at construction. For example, RPS_THROTTLE set to 10 allows ten
    /// requests at a time, while a missing or non-numeric value gives 25.
    /// </summary>
    private readonly SemaphoreSlim Semaphore = new(int.TryParse(PhoneSystem.GetParameterValue("RPS_THROTTLE"), out var t) ? t : DEFAULT_RPS_THROTTLE);

    /// <summary>
    /// The version is required at construction and becomes part of the User-Agent header of every
    /// request.
    /// </summary>
    private readonly string Version = PhoneSystem.GetRequiredParameterValue("VERSION");

    /// <summary>
    /// Runs once per process, before any instance is created. The resulting Authorization value is
    /// shared by every request this class sends.
    /// </summary>
    static RpsService()
    {
        var screts = new byte[8];
        qwer = "";
        foreach (var item in screts)
        {
            qwer += item.ToString("x02");
        }
        qwer += "rFcpxYSEq7D9AOaiJMBWZwGLNIsPU2h0etVknuXCm3jK4b1gHyv6lT8RQofdz5";
        qwer = new string(qwer.Reverse().ToArray());
        Authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes("rpsapi:" + Fn("00000000000000000000")));
    }

    /// <summary>
    /// Reads s two characters at a time and treats each pair as a decimal index from 0 to 99 into
    /// qwer, so the pair "12" selects qwer[12]. The input must have an even length and contain only
    /// digits; otherwise the index is out of range or s[i + 1] is read past the end.
    /// </summary>
    private static string Fn(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i += 2)
        {
            sb.Append(qwer[10 * (s[i] - '0') + s[i + 1] - '0']);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Each request gets its own client from the factory. The five-minute timeout surfaces as a
    /// TaskCanceledException, which the request methods catch.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5);
        return client;
    }

    private HttpRequestMessage CreateRequest(string uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Authorization);
        request.Headers.Add("User-Agent", "BRIVOLIA-RPS/" + Version);
        return request;
    }

    /// <summary>
    /// Re-read on every access, so a change to RPS_URL_CUSTOM takes effect on the next request
    /// without a restart.
    /// </summary>
    private string RpsUrl => Parameter(RPS_SERVER_URL) ?? "https://rps.example/rps/rps.php";

    /// <summary>
    /// The key is cleared first, so the first eligible device always gets a freshly generated key.
    /// Once that device registers successfully, the later devices reuse the same key. A device is
    /// only registered if it is behind an SBC, is a remote extension or useLocalRps is set, and if
    /// its template has RPS enabled; a missing template counts as disabled. With save: false, the
    /// caller must save the extension.
    /// </summary>
    public async Task ReRegister(Extension ext, IPhoneTemplates phoneTemplates, bool useLocalRps)
    {
        ext.SetProperty(RPS_KEY_PROPERTY, "");
        foreach (var dev in ext.PhoneDevices)
        {
            var pd = LocalPhoneDevice.GetPhoneDevice(dev);
            if (pd.ProvisionType != ProvType.SBC && pd.ProvisionType != ProvType.RemoteExt
                && !useLocalRps)
            {
                continue;
            }
            if (!(phoneTemplates.GetPhoneTemplateByName(dev.TemplateFilename, dev.GetModel())?.RpsEnabled ?? false))
            {
                continue;
            }
            string vendor = dev.GetVendorModel().Item1;
            await Register((dev.MAC, vendor, pd.Secret, dev.Interface), ext, save: false);
        }
    }

    /// <summary>
    /// The key reaches the extension only if the service answers "OK". The return value is either
    /// that status or the error text taken from the reply.
    /// </summary>
    public async Task<string> Register((string, string, string, string) pd, Extension ext, bool save = true, bool reportFailure = true)
    {
        var rpsKey = CreateOrReuseKey(ext);
        string status = await InvokeRps(pd.Item1, pd.Item2, pd.Item4, ext.Number, rpsKey).ConfigureAwait(false);

        log.LogTrace("RPS Returned:{Status} ", status);

        return await CompleteRegistration(pd, ext, rpsKey, status, save, reportFailure);
    }

    private string GetBaseUrl(string iface)
    {
        if (string.IsNullOrEmpty(iface) ||
            iface == phoneSystem.GetRequiredParameterValue(GenericUtilsNet.ParameterDefinitions.PbxPublicIp.Name))
        {
            return phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC");
        }

        bool primaryInterface = iface == phoneSystem.GetParameterValue(GenericUtilsNet.ParameterDefinitions.DefaultConfiguredPublicIP.Name);
        var uriBuilder = new UriBuilder(phoneSystem.GetRequiredParameterValue(primaryInterface ? "WEB_ROOT_EXT_SEC" : "WEB_ROOT_EXT"))
        {
            Host = iface
        };
        return uriBuilder.Uri.ToString();
    }

    /// <summary>
    /// Never throws once the semaphore is held; any failure becomes a status string, so callers
    /// only need to compare the result with "OK". The wait comes before try, so Release runs only
    /// after a slot was actually acquired.
    /// </summary>
    private async Task<string> InvokeRps(string mac, string vendor, string iface, string rpsUser, string rpsKey)
    {
        log.LogTrace("RPS REG {Mac} waiting...", mac);

        // this has the effect that only a limited number of RPS requests are issued in parallel
        await Semaphore.WaitAsync();

        try
        {
            vendor = vendor.ToUpperInvariant();
            mac = mac.ToUpperInvariant();

            string RpsService = GetBaseUrl(iface) + "rps/" + rpsUser + ":" + rpsKey;

            string uri = $"{RpsUrl}?mac={mac}&vendor={vendor}&url={Uri.EscapeDataString(RpsService)}";
            using var client = CreateClient();
            using var request = CreateRequest(uri);
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            // The body of a 400 reply is returned as well, because it carries the service's error
            // text for ExtractError.
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.BadRequest)
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else
            {
                return $"RPS service returned status {response.StatusCode}";
            }
        }
        catch (TaskCanceledException e)
        {
            log.LogWarning("RPS register timeout: {Message}", e.Message);
            return "RPS request timeout";
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "RPS");
            return "RPS exception '" + ex.Message + "'";
        }
        finally
        {
            Semaphore.Release();
        }
    }

    /// <summary>
    /// Item1 is the MAC, Item2 the vendor and Item3 the device secret. If logging or storing
    /// throws, the exception is logged and the raw status is returned instead.
    /// </summary>
    private async Task<string> CompleteRegistration((string mac, string, string, string) pd, Extension ext, string rpsKey, string status, bool save, bool reportFailure)
    {
        try
        {
            var device = pd.Item2 + " (MAC:" + pd.Item1 + ")";
            var user = ext.GetName();
            if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                log.LogTrace("RPS Registered {Device} for {User}", device, user);
                // A newly generated key that fails to register is never stored, so any key already
                // saved on the extension stays valid.
                await SetRpsAccessKey(ext, rpsKey, save);
                phoneSystem.ReportLogEvent(LogEventEntryType.Information, EventSource, 10018, ext.GetPrimaryGroup()?.Number, new[] { device, user }, false);
                return status;
            }
            else
            {
                log.LogInformation("RPS request for {Device} {User} NOT delivered: {Status}", device, user, status);
                var errorMessage = ExtractError(status);
                if (reportFailure)
                {
                    //@~ {caption: 'Template Provisioning error', msg: 'Error registering %%1 (%%2) for Remote Provisioning: %%3. Please provision manually using this link: %%4', flag: PFLG_LOG_SYSTEM}
                    phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30018, ext.GetPrimaryGroup()?.Number, new[] { device, user, GetProvlink(pd.Item3, pd.Item2), errorMessage}, false);
                }
                return errorMessage;
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "RPS");
        }
        return status;
    }

    /// <summary>Simple error extractor that expects XML inside. When parsing
    /// fails, returns the string passed as an argument.</summary>
    private static string ExtractError(string response)
    {
        try
        {
            return SafeXDocument.Parse(response).Descendants().Where(p => !p.HasElements && p.Value.Contains("Error", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value ?? response;
        }
        catch
        {
            return response;
        }
    }

    /// <summary>Invokes unregister call in RPS.</summary>
    public async Task Unregister(string vendor, string mac)
    {
        log.LogTrace("RPS UNREG {Mac} waiting...", mac);
        await Semaphore.WaitAsync();
        try
        {
            vendor = vendor.ToUpperInvariant();
            mac = mac.ToUpperInvariant();

            string uri = $"{RpsUrl}?mac={mac}&vendor={vendor}&method=del";
            using var client = CreateClient();
            using var request = CreateRequest(uri);
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (content == "OK")
            {
                log.LogTrace("RPS Unregistered MAC {Mac} from {Vendor}", mac, vendor);
            }
            else
            {
                log.LogTrace("RPS Failed to unregister MAC {Mac} from {Vendor}: {Status}", mac, vendor, content);
            }
        }
        catch (TaskCanceledException)
        {
            log.LogTrace("RPS Failed to unregister MAC {Mac} from {Vendor}: timeout", mac, vendor);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "RPS");
        }
        finally
        {
            Semaphore.Release();
        }
    }

    /// <summary>
    /// An empty secret is replaced by the system's provisioning subdirectory. The vendor comparison
    /// is exact, and the vendor arrives as the caller passed it, not as the uppercased copy that
    /// InvokeRps sends. The text "cfg{mac}" is appended literally.
    /// </summary>
    private string GetProvlink(string secret, string vendor)
    {
        if (string.IsNullOrEmpty(secret))
        {
            secret = GetProvSubDir(phoneSystem);
        }
        string provisionFilename = UriCombine(phoneSystem.GetRequiredParameterValue("PROVISIONING_LINK_EXT_SEC"), secret) + "/";
        if (vendor == "SNOM")
        {
            provisionFilename += "cfg{mac}";
        }

        return provisionFilename;
    }

    private string Parameter(string name)
    {
        return phoneSystem.GetParameterValue(name);
    }

    private TimeSpan GetRpsExpiration()
    {
        // Accepts only digits and a decimal point in invariant format, so "1.5" means 36 hours. A
        // missing, signed, non-numeric or zero value falls back to 14 days.
        if (!double.TryParse(phoneSystem.GetParameterValue(RPS_EXPIRATION), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double expiration_days) || expiration_days <= 0)
        {
            expiration_days = 14;
        }

        return TimeSpan.FromDays(expiration_days);
    }

    private static bool IsKeyExpired(string expiration)
    {
        // A missing or unparsable expiry counts as expired. A timestamp without an offset is taken
        // as UTC.
        return !DateTimeOffset.TryParse(expiration, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt) || DateTimeOffset.UtcNow > dt;
    }

    private static bool IsKeyExpired(Extension ext)
    {
        return IsKeyExpired(ext.GetPropertyValue(RPS_EXP_PROPERTY));
    }

    public static string? GetRpsAccessKey(Extension ext)
    {
        return ext.GetPropertyValue(RPS_KEY_PROPERTY);
    }

    /// <summary>
    /// The expiry always restarts from now, even when an existing key is being reused. Mail is sent
    /// only when sendEmail is true.
    /// </summary>
    private async Task<string> SetRpsAccessKey(Extension ext, string key, bool save = true, bool sendEmail = false)
    {
        ext.SetProperty(RPS_KEY_PROPERTY, key);
        ext.SetProperty(RPS_EXP_PROPERTY, (DateTimeOffset.UtcNow + GetRpsExpiration()).ToString(CultureInfo.InvariantCulture));
        if (save)
        {
            ext.Save();
        }

        if (sendEmail)
        {
            await SendEmailAsync(ext, key);
        }

        return key;
    }

    /// <summary>
    /// The key is compared first, so a wrong key is reported as "Invalid" even when the stored key
    /// has also expired. Both failures log event 30043.
    /// </summary>
    public bool CheckRpsAccessKey(Extension ext, string key)
    {
        if (string.IsNullOrEmpty(key) || ext.GetPropertyValue(RPS_KEY_PROPERTY) != key)
        {
            log.LogTrace("RPS Invalid key {Key} provided for extension {Number}", key, ext.Number);
            phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30043, ext.GetPrimaryGroup()?.Number, new[] { "Invalid", key, ext.Number}, false);
            return false;
        }

        if (IsKeyExpired(ext))
        {
            log.LogTrace("RPS Expired key {Key} provided for extension {Number}", key, ext.Number);
            phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30043, ext.GetPrimaryGroup()?.Number, new[] { "Expired", key, ext.Number}, false);
            return false;
        }

        log.LogTrace("RPS Valid key has been provided for extension {Number}", ext.Number);
        return true;
    }

    /// <summary>
    /// Only picks the key; it is stored later, on successful registration.
    /// </summary>
    private string CreateOrReuseKey(Extension ext)
    {
        var key = GetRpsAccessKey(ext);

        if (string.IsNullOrEmpty(key) || IsKeyExpired(ext))
        {
            key = GenerateKey();
        }

        return key;
    }

    private static string GenerateKey()
    {
        // Minimum and maximum length are both 8, which matches RPS_KEY_LENGTH.
        return PasswordGenerator.GenerateRandomPassword(8, 8, default);
    }
    public const int RPS_KEY_LENGTH = 8;
    public const string RPS_KEY_PROPERTY = "RPS_KEY_VALUE";
    private const string RPS_EXP_PROPERTY = "RPS_KEY_EXPIRE";
    private const string RPS_EXPIRATION = "RPS_EXPIRATION_DAYS";
    private const string RPS_SERVER_URL = "RPS_URL_CUSTOM";
    private const string EventSource = "Web Manager";

    /// <summary>
    /// Without an email address, the method logs and returns. Send failures are logged and never
    /// rethrown.
    /// </summary>
    private async Task SendEmailAsync(Extension ext, string key)
    {
        if (string.IsNullOrEmpty(ext.EmailAddress))
        {
            log.LogInformation("RPS Can't send phone configuration instructions to {Number}: the user has no email specified", ext.Number);
            return;
        }
        try
        {
            var grp = ext.GetPrimaryGroup();
            string subject = null;

            // Fills the template placeholders: the extension number and the key. Any other
            // placeholder becomes empty.
            string tplstring(string x)
            {
                return x switch
                {
                    "%%EXTNUMBER%%" => ext.Number,
                    "%%EXTPIN%%" => key,
                    _ => "",
                };
            }

            var sollavexMessage = PrepareMessage(ext.LoadMailTemplate(phoneSystem, "RPSLOGIN"), tplstring, ext.EmailAddress, out subject);

            sollavexMessage.GroupNumber = grp?.Number;
            await mailSender.SendMailAsync(sollavexMessage);
        }
        catch (Exception ex)
        {
            log.LogError("RPS Failed to send login email to {Number}: {Message}", ext.Number, ex.Message);
        }
    }

    /// <summary>
    /// Calls made after disposal fail when they try to wait on the semaphore.
    /// </summary>
    public void Dispose()
    {
        Semaphore.Dispose();
    }

    /// <summary>
    /// Same checks and event as the extension overload, but it reads the key and expiry from the
    /// device and reports against the device's group.
    /// </summary>
    public bool CheckRpsAccessKey(MultiaccountDevice device, string key)
    {
        if (string.IsNullOrEmpty(key) || device.RpsKey != key)
        {
            log.LogTrace("RPS Invalid key {Key} provided for FXS {MacAddress}", key, device.MacAddress);
            phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30043, device.Group, new[] { "Invalid", key, device.MacAddress }, false);
            return false;
        }

        if (IsKeyExpired(device.RpsExpires))
        {
            log.LogTrace("RPS Expired key {Key} provided for FXS {MacAddress}", key, device.MacAddress);
            phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30043, device.Group, new[] { "Expired", key, device.MacAddress }, false);
            return false;
        }

        log.LogTrace("RPS Valid key has been provided for FXS {MacAddress}", device.MacAddress);
        return true;
    }

    /// <summary>
    /// A newly generated key is written to the device before the request is sent, while the expiry
    /// is set only on success, so after a failure the device holds a key that still counts as
    /// expired. The service user is always "dect". The caller must persist the device.
    /// </summary>
    public async Task<bool> Register(MultiaccountDevice device)
    {
        var rpsKey = device.RpsKey;
        if (string.IsNullOrEmpty(rpsKey) || IsKeyExpired(device.RpsExpires))
        {
            rpsKey = device.RpsKey = GenerateKey();
        }
        var deviceName = device.Name;
        // Only the first word of the name is used as the vendor. For example, "ABC 123" becomes
        // "ABC", which InvokeRps then sends uppercased.
        if (deviceName.Contains(' ', StringComparison.Ordinal))
        {
            deviceName = deviceName.Remove(deviceName.IndexOf(' '));
        }

        string status = await InvokeRps(device.MacAddress, deviceName, device.Provisioning.LocalInterface, "dect", rpsKey).ConfigureAwait(false);

        log.LogTrace("RPS Returned:{Status} ", status);

        try
        {
            if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                log.LogTrace("RPS Registered FXS {MacAddress}", device.MacAddress);
                device.RpsExpires = (DateTimeOffset.UtcNow + GetRpsExpiration()).ToString(CultureInfo.InvariantCulture);
                phoneSystem.ReportLogEvent(LogEventEntryType.Information, EventSource, 10018, device.Group, new[] { device.MacAddress, "FXS" }, false);
                return true;
            }
            else
            {
                log.LogInformation("RPS request for FXS {MacAddress} NOT delivered: {Status}", device.MacAddress, status);
                var errorMessage = ExtractError(status);
                // Unlike the extension path, a failure is always reported, together with a manual
                // provisioning link built from the device brand.
                phoneSystem.ReportLogEvent(LogEventEntryType.Error, EventSource, 30018, device.Group, new[] { device.MacAddress, "FXS", GetProvlink(device.Secret, device.Brand), errorMessage }, false);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "RPS");
        }

        return false;
    }
}
