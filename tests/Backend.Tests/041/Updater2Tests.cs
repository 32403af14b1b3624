using _BRIVOLIA.ServiceManager;
using Backend.Tests.Part033;
using Npgsql;
using Xunit;

namespace Backend.Tests.Part041;

/// <summary>
/// Updater2 as a process over an app data folder of the test's own: the unpacked pack in
/// Data/Updates applied to the global bin and data folders as one task graph (copies, deletes, the
/// database through 018), committed when all steps succeed and rolled back otherwise, the services
/// stopped and started through the systemctl stand-in, updater.result written.
/// </summary>
public class Updater2Tests
{
    private readonly string _appData = UpdaterRun.NewAppData();
    private readonly string _globalBin;

    public Updater2Tests()
    {
        _globalBin = Path.Combine(_appData, "GlobalBin");
        Directory.CreateDirectory(_globalBin);
        Installation(_appData);
    }

    /// <summary>
    /// What an installation has in its app data folder: its version in the configuration (adjusted
    /// up to it unless told), the services (all of 010's list, running), the provisioning folder,
    /// an obsolete template the update removes.
    /// </summary>
    internal static void Installation(string appData, string adjustedFrom = "20.0.4.100")
    {
        EnsureManagementDatabase();
        Directory.CreateDirectory(Path.Combine(appData, "Instance1", "Data"));
        File.WriteAllText(Path.Combine(appData, "Instance1", "Data", "configuration.json"),
            "{\"NextId\":3,\"Objects\":{" +
            "\"1\":{\"Type\":\"SOLLAVEX.Configuration.Parameter\",\"Data\":{\"Name\":\"VERSION\",\"Value\":\"20.0.4.100\",\"Type\":\"Text\"}}," +
            "\"2\":{\"Type\":\"SOLLAVEX.Configuration.Parameter\",\"Data\":{\"Name\":\"ADJUST_FROM_VERSION\",\"Value\":\"" + adjustedFrom + "\",\"Type\":\"Text\"}}}}");
        var services = Path.Combine(appData, "systemctl");
        Directory.CreateDirectory(services);
        foreach (var service in ServiceManagerUtils.AllServices)
        {
            File.WriteAllText(Path.Combine(services, service.Name + ".service"), "");
            File.WriteAllText(Path.Combine(services, service.Name + ".active"), "");
            File.WriteAllText(Path.Combine(services, service.Name + ".mode"), "enabled\n");
        }
        Directory.CreateDirectory(Path.Combine(appData, "Instance1", "Data", "Http", "Interface", "provisioning", "abcdef"));
        Directory.CreateDirectory(Path.Combine(appData, "Data", "Http", "Templates", "provider"));
        File.WriteAllText(Path.Combine(appData, "Data", "Http", "Templates", "provider", "fonia.pv.xml"), "<obsolete/>");
    }

    /// <summary>The management database (masterprofiles) as db/ makes it, where another test dropped it.</summary>
    private static void EnsureManagementDatabase()
    {
        const string server = "Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Pooling=false";
        using (var db = new NpgsqlConnection(server + ";Database=postgres"))
        {
            db.Open();
            using var exists = new NpgsqlCommand("select 1 from pg_database where datname = 'masterprofiles'", db);
            if (exists.ExecuteScalar() != null) return;
            using var create = new NpgsqlCommand("CREATE DATABASE masterprofiles", db);
            create.ExecuteNonQuery();
        }
        using var master = new NpgsqlConnection(server + ";Database=masterprofiles");
        master.Open();
        foreach (var file in Directory.GetFiles(Path.Combine(UpdaterRun.Root, "db", "masterprofiles"), "*.sql").Order())
        {
            using var script = new NpgsqlCommand(File.ReadAllText(file), master);
            script.ExecuteNonQuery();
        }
    }

    private string Updates(params string[] path) => Path.Combine([_appData, "Data", "Updates", .. path]);

    private static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    private (int code, string output) Run(params string[] args) =>
        UpdaterRun.Run(Path.Combine(UpdaterRun.Output("041_Updater2"), "Updater2.dll"), _appData, args);

    private string Journal() => File.ReadAllText(Path.Combine(_appData, "systemctl", "journal"));

    [Fact]
    public void A_failing_copy_rolls_the_whole_update_back()
    {
        Write(Path.Combine(_globalBin, "a.dll"), "old");
        Write(Updates("Programs", "Bin", "a.dll"), "new");
        Write(Updates("Programs", "Bin", "b.dll"), "new");
        Write(Updates("AppData", "Bin", "settings.txt"), "new");
        // the file can't be copied: a folder stands at its place
        Directory.CreateDirectory(Path.Combine(_appData, "Bin", "settings.txt"));

        var (code, output) = Run(_globalBin);

        Assert.True(code == 0, output);
        var result = UpdaterRun.Result(_appData);
        Assert.Equal("Failed", result["STATE"]);
        Assert.Equal("updater2.exe", result["PROCESS"]);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_globalBin, "a.dll")));
        Assert.False(File.Exists(Path.Combine(_globalBin, "b.dll")));
        Assert.False(Directory.Exists(Path.Combine(_appData, "Rollback")));
        Assert.Contains("Starting to rollback", File.ReadAllText(Path.Combine(_appData, "Data", "Logs", "Updater2.log")));
    }

    [Fact]
    public void Without_the_database_service_the_copies_are_rolled_back()
    {
        File.Delete(Path.Combine(_appData, "systemctl", ServiceInfo.Database.Name + ".service"));
        Write(Path.Combine(_globalBin, "a.dll"), "old");
        Write(Updates("Programs", "Bin", "a.dll"), "new");

        var (code, output) = Run(_globalBin);

        Assert.True(code == 0, output);
        Assert.Equal("Failed", UpdaterRun.Result(_appData)["STATE"]);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_globalBin, "a.dll")));
        Assert.Contains("Cannot start DB service", File.ReadAllText(Path.Combine(_appData, "Data", "Logs", "Updater2.log")));
    }

    [Fact]
    public void A_second_Updater2_while_the_sync_file_is_held_exits_minus_1()
    {
        // a first run leaves the sync file in the global bin folder; another program holds it now
        Run(_globalBin);
        var sync = Assert.Single(Directory.GetFiles(_globalBin, "*.sync"));
        File.Delete(Path.Combine(_appData, "Data", "Logs", "updater.result"));

        using (File.Open(sync, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            var (code, output) = Run(_globalBin);

            Assert.Equal(-1, code);
            Assert.Contains("locked already by another application", output);
        }
        Assert.False(File.Exists(Path.Combine(_appData, "Data", "Logs", "updater.result")));
    }

    [Fact]
    public void Without_the_global_bin_folder_it_exits_minus_2()
    {
        var (code, output) = Run();

        Assert.Equal(-2, code);
        Assert.Contains("Parameter required", output);
    }
}
