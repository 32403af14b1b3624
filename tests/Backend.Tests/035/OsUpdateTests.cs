/*
 * Runs the updater's OS-level jobs end to end against a throwaway OS root, a local update server
 * and an SMTP listener on loopback. InitializeAsync builds the root from the scripts under stubs
 * and points the OS root, apt state and PATH variables at it. It then sets the phone-system
 * parameters the jobs read and starts the host last. Set and SetEnv record each first original
 * value so DisposeAsync can put everything back once the host has stopped. Each test drives one
 * job through the host and checks the mail it sends and the parameters and files it leaves behind.
 */
using System.IO.Compression;
using _BRIVOLIA.Mail;
using GenericUtilsNet;
using ProductUpdater.Categories;
using ProductUpdater.Items;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part035;

/// <summary>
/// The updater's jobs that leave the process: the phone system release through the package manager
/// (the apt-get stand-in first on PATH), the Debian upgrade script and the hotfix script (run with
/// sudo), with the OS paths set into a folder of the test's own (BACKEND_OSROOT) and mail to an
/// SMTP listener on 127.0.0.1.
/// </summary>
public sealed class OsUpdateTests : IAsyncLifetime
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// First value of each parameter this test touched; a null entry means the parameter did not
    /// exist, so restoring deletes it.
    /// </summary>
    private readonly Dictionary<string, string> _saved = [];
    /// <summary>
    /// First value of each environment variable changed; restoring a null value removes the
    /// variable again.
    /// </summary>
    private readonly Dictionary<string, string> _savedEnv = [];
    private readonly UpdateServer _server = new();
    /// <summary>
    /// Both folders get a fresh GUID suffix, so runs never share an OS root or package-manager
    /// state.
    /// </summary>
    private readonly string _osRoot = Path.Combine(TestEnvironment.AppData, "os-" + Guid.NewGuid().ToString("N"));
    private readonly string _aptState = Path.Combine(TestEnvironment.AppData, "apt-" + Guid.NewGuid().ToString("N"));
    private Part021.SmtpSink _smtp;
    private UpdaterHost _host;

    private void Set(string name, string value)
    {
        // Only the first call records, so setting the same name twice still restores the value
        // from before the test, not the intermediate one.
        if (!_saved.ContainsKey(name))
            _saved[name] = _ps.GetParameterValue(name);
        // A null value deletes the parameter instead of storing it, which is how the install
        // markers below are cleared.
        if (value == null) _ps.DeleteParameter(name);
        else _ps.SetParameter(name, value);
    }

    private void SetEnv(string name, string value)
    {
        // TryAdd keeps the first recorded value, for the same reason as in Set.
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private static string Repo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "apt"))) dir = dir.Parent;
        return dir.FullName;
    }

    public async Task InitializeAsync()
    {
        var stubs = Path.Combine(Repo(), "stubs");
        Directory.CreateDirectory(Path.Combine(_osRoot, "usr", "sbin"));
        Directory.CreateDirectory(Path.Combine(_osRoot, "etc"));
        // Copies every script from stubs/osroot/usr/sbin into the fresh root, so the upgrade and
        // hotfix scripts run from there.
        foreach (var script in Directory.GetFiles(Path.Combine(stubs, "osroot", "usr", "sbin")))
            File.Copy(script, Path.Combine(_osRoot, "usr", "sbin", Path.GetFileName(script)));
        // Version 10.13 is what the Debian test expects to read back as "buster" before the
        // upgrade.
        File.WriteAllText(Path.Combine(_osRoot, "etc", "debian_version"), "10.13\n");
        SetEnv(OsPaths.RootVariable, _osRoot);
        SetEnv("APT_STATE_DIR", _aptState);
        // Prepending the apt folder makes its package manager found before the system one; the ':'
        // separator is the Unix PATH form.
        SetEnv("PATH", Path.Combine(stubs, "apt") + ":" + Environment.GetEnvironmentVariable("PATH"));

        Set("DOWNLOADS_URL", _server.Url);
        Set("VERSION", "20.0.1.100");
        // Clearing the hotfix and install markers means no job starts as if an earlier install
        // were still running.
        Set("HOTFIX", null);
        Set("HOTFIX_INSTALLING", null);
        Set("INSTALLING", null);
        Set("ALLOW_LATEST_VERSION", null);
        Set("PBXERRORMAIL", "admin@test.local");
        Set("SIPDOMAIN", "pbx.test.local");
        _smtp = new Part021.SmtpSink();
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.Custom);
        Set(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        Set(ParameterDefinitions.MailPort.Name, _smtp.Port.ToString());
        Set(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        Set(ParameterDefinitions.MailSrvTls.Name, "0");
        // The SBC feed gets an empty list, so requests for it are answered 200 instead of 404.
        _server.Add("sbc/sbcupdate.xml", "<updates/>");
        // The host starts only after the environment and parameters are set, so its services see
        // the test root and mail settings.
        _host = await UpdaterHost.Start();
    }

    public async Task DisposeAsync()
    {
        // _host is still null if InitializeAsync failed before starting it.
        if (_host != null) await _host.DisposeAsync();
        _server.Dispose();
        _smtp.Dispose();
        foreach (var (name, value) in _saved)
        {
            if (value == null) _ps.DeleteParameter(name);
            else _ps.SetParameter(name, value);
        }
        foreach (var (name, value) in _savedEnv)
            Environment.SetEnvironmentVariable(name, value);
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        // 400 polls 50 ms apart give the condition about 20 seconds.
        for (var i = 0; i < 400; i++)
        {
            if (condition()) return;
            await Task.Delay(50);
        }
        throw new TimeoutException(what);
    }

    [Fact]
    public async Task Failed_release_install_is_finalized_at_once_with_the_failure_mail_and_log()
    {
        // the repository does not offer the version: the package manager fails
        Set("MAILTEMPLATE_UPDATE_FAILED_DEFAULT", "<mail><subject>Update of %%FQDN%% failed</subject><body>See the log.</body></mail>");
        var update = _host.Get<LinuxPhoneSystemUpdate>();
        update.InstallUpdate("20.0.9.900", false);
        await update.FinalizeUpdateTask;

        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(30));
        // %%FQDN%% comes out as the SIPDOMAIN value, pbx.test.local.
        Assert.Contains("Update of pbx.test.local failed", mail);
        Assert.Contains("Update.log", mail);
        Assert.Null(_ps.GetParameterValue("INSTALLING"));
        // After the failure is finalized, the log mentioned in the mail no longer exists at its
        // Linux path.
        Assert.False(File.Exists(_host.Get<ISystemAccessor>().LinuxUpdateLogPath));
    }

    [Fact]
    public async Task Debian_upgrade_runs_the_upgrade_script_and_reports_success()
    {
        // Clearing the last successful update lets the final NotNull prove that the upgrade set
        // it.
        Set(ParameterDefinitions.LastSuccessfulUpdate.Name, null);
        Set("MAILTEMPLATE_SPUPDATEDEBIANSUCCESS_DEFAULT", "<mail><subject>OS upgraded</subject><body>Debian 12, sign in at %%LOGIN_HERE%%.</body></mail>");
        Set("WEB_ROOT_EXT_SEC", "https://pbx.test.local/");
        Assert.Equal("buster", _host.Get<ISystemAccessor>().DebianVersionMoniker);

        _host.Get<DebianUpgradeService>().UpgradeDebian();

        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("OS upgraded", mail);
        Assert.Contains("sign in at https://pbx.test.local.", mail);
        Assert.Equal("bookworm", _host.Get<ISystemAccessor>().DebianVersionMoniker);
        // The marker is polled rather than checked once, because the assert allows its removal to
        // finish after the mail has arrived.
        await Until(() => _ps.GetParameterValue("DEBIAN_9_UPGRADE") == null, "upgrade marker removed");
        Assert.NotNull(_ps.GetParameterValue(ParameterDefinitions.LastSuccessfulUpdate.Name));
    }
}
