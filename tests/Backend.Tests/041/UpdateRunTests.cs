using System.Text;
using System.Text.Json.Nodes;
using Autofac;
using Backend.Tests.Part033;
using Backend.Tests.Part035;
using GenericUtilsNet;
using ProductUpdater.Services;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part041;

/// <summary>
/// The whole service-pack update as the programs hand it on: a pack (041's build as Programs/Bin,
/// start file Updater2.exe) served on 127.0.0.1, fetched by Updater1, applied by its Updater2; and
/// 035's WindowsPhoneSystemUpdate starting Updater1 and finalizing from the result file at the next
/// start of its host.
/// </summary>
public sealed class UpdateRunTests : IAsyncLifetime
{
    private readonly UpdateServer _server = new();
    private readonly string _appData = UpdaterRun.NewAppData();
    private readonly string _globalBin;
    private readonly Dictionary<string, string> _savedEnv = [];
    private Part021.SmtpSink _smtp;
    private UpdaterHost _host;

    public UpdateRunTests()
    {
        _globalBin = Path.Combine(_appData, "GlobalBin");
        UpdaterRun.CopyTree(UpdaterRun.Output("033_Updater1"), _globalBin);
        Updater2Tests.Installation(_appData, "20.0.2.100");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_host != null) await _host.DisposeAsync();
        _server.Dispose();
        _smtp?.Dispose();
        if (_savedEnv.Count == 0) return;
        foreach (var (name, value) in _savedEnv)
            Environment.SetEnvironmentVariable(name, value);
        // the process's configuration root back on the test run's own store
        PhoneSystem.Reset("Tests", "127.0.0.1", 0, null, null);
    }

    /// <summary>The service pack: 041's build as Programs/Bin with the start file Updater2.exe, and data files.</summary>
    private static byte[] Pack(params (string path, string text)[] files)
    {
        var bin = UpdaterRun.Output("041_Updater2");
        var entries = Directory.GetFiles(bin, "*", SearchOption.AllDirectories)
            .Select(f => ("Programs/Bin/" + Path.GetRelativePath(bin, f).Replace('\\', '/'), File.ReadAllBytes(f)))
            .Append(("Programs/Bin/Updater2.exe", File.ReadAllBytes(Path.Combine(bin, "Updater2"))))
            .Concat(files.Select(f => (f.path, Encoding.UTF8.GetBytes(f.text))));
        return UpdaterRun.Zip(entries);
    }

    private string AppData(params string[] path) => Path.Combine([_appData, .. path]);

    [Fact]
    public void A_pack_fetched_by_Updater1_is_applied_by_its_Updater2()
    {
        var pack = Pack(("AppData/Bin/added.ini", "[added]"), ("AppData/Data/Http/Templates/phones/new.ph.xml", "<phone/>"));
        _server.Files["servicepack.zip"] = pack;

        // Updater2 writes to the same output as Updater1: the run ends when both have ended
        var (code, output) = UpdaterRun.Run(Path.Combine(_globalBin, "Updater1.dll"), _appData,
            _server.Url + "servicepack.zip", UpdaterRun.Md5(pack));

        Assert.True(code == 0, output);
        var result = UpdaterRun.Result(_appData);
        Assert.True(result["STATE"] == "Success", output);
        Assert.Equal("updater2.exe", result["PROCESS"]);
        Assert.True(File.Exists(Path.Combine(_globalBin, "Updater2.dll")));
        Assert.Equal("[added]", File.ReadAllText(AppData("Bin", "added.ini")));
        Assert.Equal("<phone/>", File.ReadAllText(AppData("Data", "Http", "Templates", "phones", "new.ph.xml")));
        Assert.False(File.Exists(AppData("Data", "Http", "Templates", "provider", "fonia.pv.xml")));
        Assert.False(Directory.Exists(AppData("Rollback")));
        var journal = File.ReadAllText(AppData("systemctl", "journal"));
        Assert.True(journal.IndexOf("stop CfgServ01") < journal.LastIndexOf("start CfgServ01"), journal);
        Assert.EndsWith("start ServerWatcher01\n", journal);
        Assert.Contains("Configuration has been adjusted.", File.ReadAllText(AppData("Data", "Logs", "Updater2.log")));
        Assert.Equal("20.0.4.100", Parameter("ADJUST_FROM_VERSION"));
    }

    /// <summary>A parameter as the configuration file holds it after the programs' runs.</summary>
    private string Parameter(string name) =>
        JsonNode.Parse(File.ReadAllText(AppData("Instance1", "Data", "configuration.json")))!["Objects"]!.AsObject()
            .Select(o => o.Value!["Data"]!).Single(d => (string)d["Name"] == name)["Value"]!.GetValue<string>();

    private void SetEnv(string name, string value)
    {
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>The management console's host with the Windows updater registered as the console does it.</summary>
    private Task<UpdaterHost> StartHost() => UpdaterHost.Start(b =>
        b.RegisterType<WindowsPhoneSystemUpdate>().AsSelf().WithParameter("updaterFilename", Path.Combine(_globalBin, "Updater1")).As<IUpdateFinalizer>());

    [Fact]
    public async Task The_update_started_from_the_console_is_finalized_from_the_result_file_at_its_next_start()
    {
        // the console, its store and the updaters it starts all work in this test's app data folder
        SetEnv(PathUtils.AppDataVariable, _appData);
        SetEnv("SYSTEMCTL_STATE_DIR", AppData("systemctl"));
        SetEnv("DOTNET_ROOT", UpdaterRun.DotnetRoot);
        SetEnv("PATH", Path.Combine(UpdaterRun.Root, "stubs", "systemctl") + ":" + Environment.GetEnvironmentVariable("PATH"));
        _server.Files["servicepack.zip"] = Pack();
        _smtp = new Part021.SmtpSink();
        _host = await StartHost();
        var ps = _host.Get<IPhoneSystem>();
        ps.SetParameter("PBXERRORMAIL", "admin@test.local");
        ps.SetParameter("SIPDOMAIN", "pbx.test.local");
        ps.SetParameter(ParameterDefinitions.MailServerType.Name, _BRIVOLIA.Mail.MailServerTypes.Custom);
        ps.SetParameter(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        ps.SetParameter(ParameterDefinitions.MailPort.Name, _smtp.Port.ToString());
        ps.SetParameter(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        ps.SetParameter(ParameterDefinitions.MailSrvTls.Name, "0");
        ps.SetParameter("MAILTEMPLATE_UPDATE_SUCCESSFUL_DEFAULT", "<mail><subject>Update of %%FQDN%% done</subject><body>Updated.</body></mail>");

        var update = _host.Get<WindowsPhoneSystemUpdate>();
        update.InstallUpdate(_server.Url + "servicepack.zip");

        Assert.Null(update.FinalizeUpdateTask);
        Assert.NotNull(ps.GetParameterValue("INSTALLING"));
        // Updater2 holds the guard from its start to its end
        var resultFile = AppData("Data", "Logs", "updater.result");
        for (var i = 0; i < 600 && File.ReadAllLines(resultFile)[0] == "STATE:InProgress"; i++) await Task.Delay(100);
        using (var guard = new Mutex(false, "brivoliaUpdater1"))
        {
            Assert.True(guard.WaitOne(TimeSpan.FromMinutes(3)));
            guard.ReleaseMutex();
        }
        Assert.Equal("STATE:Success", File.ReadAllLines(resultFile)[0]);

        // the services are up again: the console's next start finalizes the update
        await _host.DisposeAsync();
        _host = await StartHost();
        var mail = await _smtp.Received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Update of pbx.test.local done", mail);
        Assert.Contains("admin@test.local", mail);
        ps = _host.Get<IPhoneSystem>();
        for (var i = 0; i < 100 && ps.GetParameterValue("INSTALLING") != null; i++) await Task.Delay(100);
        Assert.Null(ps.GetParameterValue("INSTALLING"));
        Assert.NotNull(ps.GetParameterValue(ParameterDefinitions.LastSuccessfulUpdate.Name));
        Assert.False(File.Exists(resultFile));
    }
}
