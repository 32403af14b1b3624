/*
 * Gives every part 043 test the same phone-system setup and restores it afterwards. The
 * constructor, which xUnit runs once per test, saves each parameter in Touched, clears the ones
 * the tests assert on, and points the webhook root, port and voicemail folder at local values. It
 * also makes sure a default group exists and writes an access certificate that is generated only
 * once per process. Tests then call Configure and the extension helpers. DisposeAsync stops the
 * host before deleting what was made and writing back the saved parameters.
 */
using System.Text.Json;
using ExtensionUtils;
using Graph.Access;
using Graph.Access.Configuration;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part043;

/// <summary>
/// Lays out what a test of the part needs in the configuration (the cloud-suite configuration,
/// the access certificate, the webhook root on 127.0.0.1, a voicemail folder, the default group)
/// and puts back every parameter it touched and removes the extensions and groups it made.
/// </summary>
public abstract class M365TestBase : IAsyncLifetime
{
    /// <summary>
    /// Each of these parameters is read in the constructor and written back, or deleted if it was
    /// unset, in DisposeAsync.
    /// </summary>
    static readonly string[] Touched =
    [
        "OFFICE365_CONFIG", "OFFICE365_CERT", "OFFICE365_CERT_PASSWORD", "OFFICE365_SYNC_TIME", "OFFICE365_STATUS", "OFFICE365_EXT_STATUS",
        "WEB_ROOT_EXT_SEC", "ALTERNATE_HTTPS_EXT_PORT", "MULTICOMPANYMODE", "VOICEMAILBOX_PATH", "PRESENCE_SYNC_PROFILE",
        "OFFICE365_NOTIF_CERT", "OFFICE365_NOTIF_CERT_PASSWORD", "CDM_EX_CAL_ENABLED", "CDM_EX_URL",
    ];
    /// <summary>
    /// The certificate is static, so it is generated by the first test instance only; later
    /// instances write the cached value and password back.
    /// </summary>
    static (string Value, string Password) accessCert;

    protected readonly IPhoneSystem Ps = PhoneSystem.Root;
    protected readonly PlayedCloud Cloud = new();
    protected M365Host Host;
    /// <summary>
    /// Maps each Touched name to its value before the test; null means the parameter was unset.
    /// </summary>
    readonly Dictionary<string, string> saved = new();
    /// <summary>
    /// Objects that DisposeAsync deletes by number; entries already gone or listed twice are
    /// skipped because the lookup returns null.
    /// </summary>
    protected readonly List<DN> Made = [];

    protected M365TestBase()
    {
        foreach (var name in Touched)
            saved[name] = Ps.GetParameterValue(name);
        // These start each test unset; for example, tests assert that OFFICE365_STATUS stays null.
        foreach (var name in new[] { "OFFICE365_STATUS", "OFFICE365_EXT_STATUS", "OFFICE365_SYNC_TIME", "MULTICOMPANYMODE", "PRESENCE_SYNC_PROFILE", "CDM_EX_CAL_ENABLED", "CDM_EX_URL" })
            Ps.DeleteParameter(name);
        Ps.SetParameter("WEB_ROOT_EXT_SEC", "https://127.0.0.1:5001/");
        Ps.SetParameter("ALTERNATE_HTTPS_EXT_PORT", "5443");
        Ps.SetParameter("VOICEMAILBOX_PATH", Path.Combine(TestEnvironment.AppData, "vm043"));
        // The default group is created only when it is missing, and only then is it deleted at the
        // end.
        if (Ps.GetGroupByName("__DEFAULT__") == null)
            Made.Add(Save(Ps.GetTenant().CreateGroup("__DEFAULT__", [])));
        // SaveAccessCertificate stores the pair in the two certificate parameters, and they are
        // read back from there to fill the cache.
        if (accessCert.Value == null)
        {
            var (cert, key) = Microsoft365AuthorizationToolkit.GenerateSelfSignedX509Certificate();
            Microsoft365AuthorizationToolkit.SaveAccessCertificate(Ps, cert, key);
            accessCert = (Ps.GetParameterValue("OFFICE365_CERT"), Ps.GetParameterValue("OFFICE365_CERT_PASSWORD"));
        }
        // Both values are written in every test, since an earlier test's DisposeAsync put the old
        // values back.
        Ps.SetParameter("OFFICE365_CERT_PASSWORD", accessCert.Password);
        Ps.SetParameter("OFFICE365_CERT", accessCert.Value);
    }

    protected void Configure(Action<Microsoft365Configuration> change = null)
    {
        // Baseline configuration: tenant-43, app-43, users sync of all users, and numbers from
        // 439000; change runs last, so it can override any of these.
        var config = new Microsoft365Configuration { TenantId = "tenant-43", Public = { ApplicationId = "app-43" } };
        config.Public.ADUsers.IsEnabled = true;
        config.Public.ADUsers.SyncType = SyncType.SyncAllUsers;
        config.Public.ADUsers.StartingExtensionNumber = "439000";
        change?.Invoke(config);
        Ps.SetParameter("OFFICE365_CONFIG", JsonSerializer.Serialize(config));
    }

    protected T Save<T>(T dn) where T : DN
    {
        dn.Save();
        Made.Add(dn);
        return dn;
    }

    /// <summary>A saved extension with a number no other test uses.</summary>
    protected Extension NewExtension(Action<Extension> set = null)
    {
        // The number is "43" plus a random value from 1000000 to 9999999, for example "431234567".
        var ext = Ps.GetTenant().CreateExtension("43" + Random.Shared.Next(1000000, 9999999));
        // "Old Name" lets a test see that the sync replaced the names.
        ext.FirstName = "Old";
        ext.LastName = "Name";
        ext.Enabled = true;
        set?.Invoke(ext);
        return Save(ext);
    }

    /// <summary>
    /// Reads the object again by number, so later changes by the host are seen; the cast expects an
    /// extension.
    /// </summary>
    protected Extension Reload(DN dn) => (Extension)Ps.GetDNByNumber(dn.Number);

    /// <summary>Extensions linked to directory users of the played tenant (made by the sync).</summary>
    protected Extension[] Linked(string id) => Ps.GetExtensions().Where(e => e.GetPropertyValue("AZURE_USER_ID") == id).ToArray();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The host is disposed first so that no job runs while objects are deleted. Extensions linked
    /// by a test UPN are added to Made, so extensions created by the sync are removed as well.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (Host != null)
            await Host.DisposeAsync();
        foreach (var ext in Ps.GetExtensions().Where(e => (e.GetPropertyValue("AZURE_UPN") ?? "").EndsWith("@m365.example")))
            Made.Add(ext);
        foreach (var dn in Made)
            Ps.GetDNByNumber(dn.Number)?.Delete();
        foreach (var (name, value) in saved)
            if (value == null) Ps.DeleteParameter(name);
            else Ps.SetParameter(name, value);
        foreach (var stat in Ps.InitializeStatistics("S_OFFICE365_CALENDAR").Where(s => s.Key.EndsWith("@m365.example")))
            stat.Delete();
    }
}
