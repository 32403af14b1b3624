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
    private readonly Dictionary<string, string> _saved = [];
    private readonly Dictionary<string, string> _savedEnv = [];
    private readonly UpdateServer _server = new();
    private readonly string _osRoot = Path.Combine(TestEnvironment.AppData, "os-" + Guid.NewGuid().ToString("N"));
    private readonly string _aptState = Path.Combine(TestEnvironment.AppData, "apt-" + Guid.NewGuid().ToString("N"));
    private Part021.SmtpSink _smtp;
    private UpdaterHost _host;

    private void Set(string name, string value)
    {
        if (!_saved.ContainsKey(name))
            _saved[name] = _ps.GetParameterValue(name);
        if (value == null) _ps.DeleteParameter(name);
        else _ps.SetParameter(name, value);
    }

    private void SetEnv(string name, string value)
    {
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
        foreach (var script in Directory.GetFiles(Path.Combine(stubs, "osroot", "usr", "sbin")))
            File.Copy(script, Path.Combine(_osRoot, "usr", "sbin", Path.GetFileName(script)));
        File.WriteAllText(Path.Combine(_osRoot, "etc", "debian_version"), "10.13\n");
        SetEnv(OsPaths.RootVariable, _osRoot);
        SetEnv("APT_STATE_DIR", _aptState);
        SetEnv("PATH", Path.Combine(stubs, "apt") + ":" + Environment.GetEnvironmentVariable("PATH"));

        Set("DOWNLOADS_URL", _server.Url);
        Set("VERSION", "20.0.1.100");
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
        _server.Add("sbc/sbcupdate.xml", "<updates/>");
        _host = await UpdaterHost.Start();
    }

    public async Task DisposeAsync()
    {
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
        for (var i = 0; i < 400; i++)
        {
            if (condition()) return;
            await Task.Delay(50);
        }
        throw new TimeoutException(what);
    }

    [Fact]
    public async Task Release_is_installed_by_the_package_manager_and_finalized_with_a_mail_at_start()
    {
        Directory.CreateDirectory(Path.Combine(_aptState, "available", "phonesystem", "20.0.2.200"));
        _server.Add("sp150/servicepackupdate.xml",
            "<updates><update><resource_name64>sp.zip</resource_name64><systemversion>20.0.2.200</systemversion><spname>Phone System</spname>" +
            "<description>Release</description><type>release</type></update>" +
            "<update><resource_name64>sp3.zip</resource_name64><systemversion>20.0.3.300</systemversion><spname>Phone System</spname>" +
            "<description>Not in the repository</description><type>release</type></update></updates>");
        Set("MAILTEMPLATE_UPDATE_SUCCESSFUL_DEFAULT", "<mail><subject>Update of %%FQDN%% done</subject><body>Updated.</body></mail>");
        var service = _host.Get<IUpdateService>();
        var source = _host.Get<IEnumerable<IUpdateSource>>().Single(s => s.Name == "phonesystem");

        var item = Assert.IsType<LinuxUpdate>(Assert.Single(await service.BuildListForUpdateAsync(CancellationToken.None, source)));
        Assert.Equal("20.0.2.200", item.ServerVersion);
        await service.UpdateAsync([item], CancellationToken.None);
        await item.UpdateTask;

        Assert.Equal("20.0.2.200", File.ReadAllText(Path.Combine(_aptState, "installed", "phonesystem")).Trim());
        Assert.NotNull(_ps.GetParameterValue("INSTALLING"));

        // the package's install restarts the service: the next start finalizes the update
        await _host.DisposeAsync();
        _host = null;
        Set(ParameterDefinitions.LastSuccessfulUpdate.Name, null);
        _host = await UpdaterHost.Start();
        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Update of pbx.test.local done", mail);
        Assert.Contains("admin@test.local", mail);
        await Until(() => _ps.GetParameterValue("INSTALLING") == null, "installing flag cleared");
        Assert.NotNull(_ps.GetParameterValue(ParameterDefinitions.LastSuccessfulUpdate.Name));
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
        Assert.Contains("Update of pbx.test.local failed", mail);
        Assert.Contains("Update.log", mail);
        Assert.Null(_ps.GetParameterValue("INSTALLING"));
        Assert.False(File.Exists(_host.Get<ISystemAccessor>().LinuxUpdateLogPath));
    }

    [Fact]
    public async Task Debian_upgrade_runs_the_upgrade_script_and_reports_success()
    {
        Set(ParameterDefinitions.LastSuccessfulUpdate.Name, null);
        Set("MAILTEMPLATE_SPUPDATEDEBIANSUCCESS_DEFAULT", "<mail><subject>OS upgraded</subject><body>Debian 12, sign in at %%LOGIN_HERE%%.</body></mail>");
        Set("WEB_ROOT_EXT_SEC", "https://pbx.test.local/");
        Assert.Equal("buster", _host.Get<ISystemAccessor>().DebianVersionMoniker);

        _host.Get<DebianUpgradeService>().UpgradeDebian();

        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("OS upgraded", mail);
        Assert.Contains("sign in at https://pbx.test.local.", mail);
        Assert.Equal("bookworm", _host.Get<ISystemAccessor>().DebianVersionMoniker);
        await Until(() => _ps.GetParameterValue("DEBIAN_9_UPGRADE") == null, "upgrade marker removed");
        Assert.NotNull(_ps.GetParameterValue(ParameterDefinitions.LastSuccessfulUpdate.Name));
    }

    [Fact]
    public async Task Hotfix_is_downloaded_and_its_script_run_with_sudo()
    {
        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("update.sh").Open()))
                writer.Write("#!/bin/bash\necho \"user $(id -u)\"\necho \"Installed successfully\"\n");
            _server.Files["hotfixes/hotfix5.zip"] = zip.ToArray();
        }
        _server.Add("hotfixes/hotfixes.xml",
            "<doc><item><fileName>hotfix5.zip</fileName><name>Hotfix 5</name><sequence>5</sequence><description>fix</description><pbx_version>20.0</pbx_version><targetos>linux</targetos></item>" +
            "<item><fileName>hotfix9.zip</fileName><name>Hotfix 9</name><sequence>9</sequence><description>other version</description><pbx_version>18.0</pbx_version></item></doc>");
        var service = _host.Get<IUpdateService>();
        var source = _host.Get<IEnumerable<IUpdateSource>>().Single(s => s.Name == "hotfixes");

        var item = Assert.Single(await service.BuildListForUpdateAsync(CancellationToken.None, source));
        Assert.Equal("5", item.ServerVersion);
        await service.UpdateAsync([item], CancellationToken.None);

        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains("Hotfix Install Successful", mail);
        Assert.Equal("5", _ps.GetParameterValue("HOTFIX"));
        Assert.Empty(await service.BuildListForUpdateAsync(CancellationToken.None, source));
    }
}
