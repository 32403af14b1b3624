/*
 * Checks ExtensionUtils features against the shared host and database from ExtensionUtilsHost:
 * typed parameters, default numbering, group scoping, IP blocking, passwords and reset links,
 * images, phonebook search, call costs, table copying, ini parsing and system information. Tests
 * build their own data with random numbers, Guid fragments or the next free DN. Several also undo
 * what they change, such as the emergency rule, the test table or the rewritten ini.
 */
using ExtensionUtils;
using ExtensionUtils.CallCosts;
using ExtensionUtils.Passwords;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part058.ExtensionUtilsHost;

namespace Backend.Tests.Part058;

public class ExtensionUtilsTests
{
    [Fact]
    public void TypedParametersAreStoredAndReadBack()
    {
        var ps = Ps;
        ps.SetParameter(ParameterDefinitions.SipPort, 5070);
        ps.SetParameter(ParameterDefinitions.EnableChatLogs, true);

        Assert.Equal(5070, ps.GetParameter(ParameterDefinitions.SipPort));
        // GetParameterValue returns the stored text, so the typed 5070 reads back as the string
        // 5070.
        Assert.Equal("5070", ps.GetParameterValue("SIPPORT"));
        Assert.True(ps.GetParameter(ParameterDefinitions.EnableChatLogs));

        ps.DeleteParameter(ParameterDefinitions.SipPort);
        Assert.Null(ps.GetParameterValue("SIPPORT"));
        // Once deleted, the raw value is null and the typed read falls back to the definition's
        // default of 5060.
        Assert.Equal(5060, ps.GetParameter(ParameterDefinitions.SipPort));
    }

    [Fact]
    public void NewDNsGetDefaultsAndFreeNumbers()
    {
        var ps = Ps;
        var first = NewExtension();
        var group = first.GetPrimaryGroup();
        // Shares the first extension's group, so only one group is created.
        var second = NewExtension(group);
        using var tenant = ps.GetTenant();
        var queue = QueueHelper.CreateQueue(new DnGenerator(ps, DNType.Queue).NewDn(), tenant);
        queue.Save();
        var ringGroup = RingGroupHelper.CreateRingGroup(new DnGenerator(ps, DNType.RingGroup).NewDn(), tenant);
        ringGroup.Save();
        var ivr = IVRHelper.CreateIVR(new DnGenerator(ps, DNType.IVR).NewDn(), tenant);
        ivr.Save();
        var fax = tenant.CreateFax(new DnGenerator(ps, DNType.Fax).NewDn());
        fax.Save();

        var stored = (Extension)ps.GetDNByNumber(first.Number);
        // The number length is the system's ENL (another part's test may set it).
        Assert.Matches("^1[0-9]{" + (ps.GetENL() - 1) + "}$", stored.Number);
        Assert.NotEqual(first.Number, second.Number);
        Assert.True(stored.VMEnabled && stored.Enabled);
        Assert.Equal("1", stored.GetPropertyValue("ALLOW_LAN_ONLY"));
        Assert.Equal(group.ID, stored.GetPrimaryGroup().ID);
        // Each DN type comes back with its creation defaults: queue ring timeout 30 with ALERT_ID
        // q plus its number, ring group 20, IVR 60, and a fax number starting with 88.
        Assert.Equal(30, ((Queue)ps.GetDNByNumber(queue.Number)).RingTimeout);
        Assert.Equal("q" + queue.Number, ps.GetDNByNumber(queue.Number).GetPropertyValue("ALERT_ID"));
        Assert.Equal(20, ((RingGroup)ps.GetDNByNumber(ringGroup.Number)).RingTime);
        Assert.Equal(60, ((IVR)ps.GetDNByNumber(ivr.Number)).Timeout);
        Assert.StartsWith("88", fax.Number);
        // Six distinct numbers show the generators handed out no number twice.
        Assert.Equal(6, new DN[] { first, second, queue, ringGroup, ivr, fax }.Select(d => d.Number).Distinct().Count());
    }

    [Fact]
    public void NumbersOfEmergencyRulesAreNotHandedOut()
    {
        var ps = Ps;
        using var tenant = ps.GetTenant();
        // A free five-digit number starting with 1, reserved below by an emergency rule whose
        // prefix is that number.
        var free = tenant.GetNextAvailableDN("1", 5);
        var rule = tenant.CreateOutboundRule();
        rule.Name = ExtensionUtilsExtensions.EmergencyRuleStr + free;
        rule.Prefix = free;
        rule.Save();
        try
        {
            var number = new DnGenerator(ps, DNType.Extension).NewDn();
            // The generator skips the rule's prefix and returns a number no DN uses.
            Assert.NotEqual(free, number);
            Assert.Null(ps.GetDNByNumber(number));
        }
        finally
        {
            rule.Delete();
        }
    }

    [Fact]
    public void GroupOwnerSeesOnlyItsGroup()
    {
        var ps = Ps;
        var member = NewExtension();
        var groupA = member.GetPrimaryGroup();
        var outsider = NewExtension();
        var owner = ExtensionHelper.CreateExtension(ps, groupA);
        // The owner joins groupA with the group_owners role and no other group.
        owner.GroupMembership = [groupA.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.ResetPrimaryGroup(groupA);
        owner.Save();

        using var scope = new GroupTenant(ps, Resolve<IUserGroupRolesService>(), ps.GetDNByNumber(owner.Number));

        Assert.NotNull(scope.GetDNByNumber(member.Number));
        Assert.Null(scope.GetDNByNumber(outsider.Number));
        Assert.Contains(scope.GetAll<Extension>(), e => e.Number == member.Number);
        Assert.DoesNotContain(scope.GetAll<Extension>(), e => e.Number == outsider.Number);
        // Only groupA is visible, though other tests create many groups.
        Assert.Equal(groupA.ID, scope.GetAll<Group>().Single().ID);
    }

    [Fact]
    public void BlockedAddressIsLoggedAndExpires()
    {
        var manager = Resolve<IBlackListManager>();
        // A random last octet from 1 to 249 keeps runs from reusing one address.
        var ip = "198.51.100." + Random.Shared.Next(1, 250);

        manager.BlockIP(ip, "agent", "too many failed logins", SOLLAVEXEventSource.PbxApi, TimeSpan.FromMilliseconds(700));

        Assert.True(manager.IsIpBlocked(ip));
        // The block is written to the event log with the address as the first argument.
        Assert.Contains(Ps.GetAll<EventLogEntry>(), e => e.EventId == 12290 && e.Args[0] == ip);
        // 900 ms is past the 700 ms block duration, so the block has expired.
        Thread.Sleep(900);
        Assert.False(manager.IsIpBlocked(ip));
    }

    [Fact]
    public void WhitelistedAddressIsNotBlocked()
    {
        var manager = Resolve<IBlackListManager>();
        var ip = "203.0.113." + Random.Shared.Next(1, 250);
        var entry = Ps.CreateBlackListEntry();
        entry.IPAddr = ip;
        entry.BlockType = BlackListConsts.WHITE;
        entry.ExpiresAt = BlackListConsts.WhitelistExpiresAt;
        entry.Save();

        // No duration is given; the whitelist entry still keeps the address unblocked.
        manager.BlockIP(ip, "agent", "test", SOLLAVEXEventSource.PbxApi);

        Assert.True(manager.IsWhiteListed(ip));
        Assert.False(manager.IsIpBlocked(ip));
    }

    [Fact]
    public void PasswordIsHashedAndChecked()
    {
        var ps = Ps;
        var extension = NewExtension();
        extension.SetUserPassword(ps, "Blue-Sky-42");
        extension.Save();

        var stored = (Extension)ps.GetDNByNumber(extension.Number);
        // Only a hash is stored in the property, and validation is case-sensitive.
        Assert.DoesNotContain("Blue-Sky-42", stored.GetPropertyValue(PasswordExtensions.UserPasswordHash));
        Assert.True(stored.ValidateUserPassword(ps, "Blue-Sky-42"));
        Assert.False(stored.ValidateUserPassword(ps, "blue-sky-42"));
    }

    [Fact]
    public void ResetLinkNamesTheUserUntilTheEmailChanges()
    {
        var ps = Ps;
        // Both web roots are set; the local link is asserted below to start with the local one.
        ps.SetParameter("WEB_ROOT_LOCAL_SEC", "https://pbx.lan:5001/");
        ps.SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.example:5001/");
        var extension = NewExtension();
        extension.EmailAddress = "user@example.com";
        extension.Save();
        var links = Resolve<IResetPasswordLinkService>();

        var (local, external) = links.GenerateLinks(extension.Number);
        // IndexOf finds key= and +4 skips its four characters, so the rest of the external link is
        // the key.
        var key = external[(external.IndexOf("key=") + 4)..];

        Assert.StartsWith("https://pbx.lan:5001/#/reset?key=", local);
        Assert.True(links.TryGetUserNameFromKey(key, out var user));
        Assert.Equal(extension.Number, user);

        var changed = (Extension)ps.GetDNByNumber(extension.Number);
        changed.EmailAddress = "other@example.com";
        changed.Save();
        // Changing the e-mail address makes the old key resolve to no user.
        Assert.False(links.TryGetUserNameFromKey(key, out _));
    }

    [Fact]
    public void UserImageIsSavedAndBadOnesRejected()
    {
        var images = Resolve<IUserImageService>();
        var extension = NewExtension();

        Assert.True(images.SetImage(extension, Png(64, 64)));
        Assert.EndsWith(".png", extension.ContactImage);
        Assert.True(File.Exists(Path.Combine(images.ProfileImagePath, extension.ContactImage)));
        // Other header bytes and a 200-pixel width are refused, and the saved 64 by 64 image stays
        // on disk.
        Assert.False(images.SetImage(extension, "GIF89a\u0040\0\u0040\0"u8.ToArray()));
        Assert.False(images.SetImage(extension, Png(200, 64)));
        Assert.True(File.Exists(Path.Combine(images.ProfileImagePath, extension.ContactImage)));
    }

    /// <summary>
    /// Width and height each take two bytes, high byte first: Png(200, 64) writes 0, 200 and 0, 64.
    /// Values above 65535 lose their upper bits.
    /// </summary>
    private static byte[] Png(int width, int height) =>
    [
        137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
        0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height, 8, 6, 0, 0, 0, 0, 0, 0, 0,
    ];

    [Fact]
    public void PhonebookSearchesTogetherSeeQueuedChangesAndSearchAgainAfterRelease()
    {
        using var tenant = Ps.GetTenant();
        // A fresh eight-hex-digit prefix keeps these 100 numbers apart from other phonebook data.
        var prefix = "pb" + Guid.NewGuid().ToString("N")[..8] + "-";
        var entries = Enumerable.Range(0, 100).Select(i =>
        {
            var entry = tenant.CreatePhoneBookEntry();
            entry.PhoneNumber = prefix + i;
            entry.Save();
            return entry;
        }).ToArray();
        // This first search runs before any entry changes.
        Assert.Equal([entries[0].ID], PhonebookEntrySearch.SearchByNumber(prefix + 0));
        for (var i = 0; i < entries.Length; i++)
        {
            entries[i].PhoneNumber = prefix + i + "b";
            entries[i].Save();
        }

        var found = new int[entries.Length][];
        // Eight parallel searches, each for a renamed number, must all see the changes saved
        // above.
        Parallel.For(0, entries.Length, new ParallelOptions { MaxDegreeOfParallelism = 8 },
            i => found[i] = PhonebookEntrySearch.SearchByNumber(prefix + i + "b"));
        Assert.All(Enumerable.Range(0, entries.Length), i => Assert.Equal([entries[i].ID], found[i]));

        // After Release a search still finds the renamed entry.
        PhonebookEntrySearch.Release();
        Assert.Equal([entries[1].ID], PhonebookEntrySearch.SearchByNumber(prefix + 1 + "b"));
    }

    [Fact]
    public void CallCostsExportAndImportAsXml()
    {
        var costs = Resolve<ICallCostService>();
        costs.SaveCallCosts(
        [
            new CallCost { CountryName = "Austria", Prefix = "43", Rate = 0.12m },
            new CallCost { CountryName = "Belgium", Prefix = "32", Rate = 0.2m },
        ]);
        var xml = costs.ExportCallCostsToXml();
        // Saving an empty list removes all rates, so the import below must restore both.
        costs.SaveCallCosts([]);
        Assert.Empty(costs.GetCallCosts());

        Assert.True(costs.ImportCallCostsFromXml(new MemoryStream(xml)));

        var imported = costs.GetCallCosts().OrderBy(c => c.Prefix).ToArray();
        // Both prefixes come back, and sorted by prefix the 0.12 rate for 43 is second.
        Assert.Equal(["32", "43"], imported.Select(c => c.Prefix));
        Assert.Equal(0.12m, imported[1].Rate);
        // Two rates with the same prefix make SaveCallCosts throw; xUnit's Throws needs exactly
        // Exception, not a subclass.
        Assert.Throws<Exception>(() => costs.SaveCallCosts([new CallCost { CountryName = "A", Prefix = "1" }, new CallCost { CountryName = "B", Prefix = "1" }]));
    }

    [Fact]
    public async Task DbOperationRunsQueriesAndCopiesTables()
    {
        var db = Resolve<IDbOperationAsync>();
        // t058_ plus eight hex digits keeps runs from sharing a table.
        var table = "t058_" + Guid.NewGuid().ToString("N")[..8];
        await db.ExecuteScalarAsync($"CREATE TABLE {table} (id serial PRIMARY KEY, name text)", null);
        try
        {
            await db.ExecuteScalarAsync($"INSERT INTO {table} (name) VALUES (@a), (@b)", [new NpgsqlParameter("a", "alpha"), new NpgsqlParameter("b", "beta")]);
            var export = new MemoryStream();
            await db.BackupTableAsync(table, export);
            await db.TruncateTablesAsync(table);
            // count(*) is bigint, so the scalar is a long 0 after truncation.
            Assert.Equal(0L, await db.ExecuteScalarAsync($"SELECT count(*) FROM {table}", null));

            // The backup is replayed from a new stream over its bytes, starting at position 0.
            await db.RestoreTableAsync(table, new MemoryStream(export.ToArray()));
            // Restoring rows 1 and 2 leaves the sequence behind; after the reset the next value is
            // 3, as checked below.
            await db.ResetSequenceAsync(table, "id", table + "_id_seq");

            var names = new List<string>();
            await db.ExecuteReaderAsync($"SELECT name FROM {table} ORDER BY id", null, async r => names.Add(r.GetString(0)));
            Assert.Equal(["alpha", "beta"], names);
            Assert.Equal(3L, await db.ExecuteScalarAsync($"SELECT nextval('{table}_id_seq')", null));
        }
        finally
        {
            // Dropped even when an assertion fails.
            await db.ExecuteScalarAsync($"DROP TABLE {table}", null);
        }
    }

    [Fact]
    public void ConfigurationComesFromTheSampleIni()
    {
        // Reinstalled first, since another test in this class rewrites the ini.
        InstallSampleIni();
        var configuration = ApplicationConfiguration.FromPhoneSystem("Tests058");

        var connection = new NpgsqlConnectionStringBuilder(configuration.DBConnectionString);
        Assert.Equal(("127.0.0.1", 5432, "phonesystem", "database_single", "Tests058"),
            (connection.Host, connection.Port, connection.Username, connection.Database, connection.ApplicationName));
        Assert.Equal(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs"), configuration.LogFolder);
        Assert.NotNull(configuration.PhoneSystemRoot.GetTenant());
    }

    [Fact]
    public void IniWithoutConfServiceSectionIsRefused()
    {
        // Keeps only the lines before the first [ConfService] line, dropping that section and
        // everything after it.
        File.WriteAllText(IniPath, string.Join('\n', File.ReadLines(SampleIni).TakeWhile(l => l != "[ConfService]")));
        try
        {
            var error = Assert.Throws<Exception>(() => ApplicationConfiguration.FromPhoneSystem("Tests058"));
            Assert.Equal("ConfService section required", error.Message);
        }
        finally
        {
            // Puts the full sample back for the other tests.
            InstallSampleIni();
        }
    }

    [Fact]
    public void SystemInformationReadsCpuDiskAndMemory()
    {
        var info = Resolve<ISystemInformation>();
        Assert.True(info.Initialized);
        var busyUntil = DateTime.UtcNow.AddMilliseconds(300);
        // Spins for 300 ms so the CPU reading is above zero.
        while (DateTime.UtcNow < busyUntil) { }
        Assert.InRange(info.GetCurrentCpuUsage(), 0.001, 100);

        // A folder name with accented, euro and emoji characters checks that non-ASCII paths are
        // handled.
        var folder = Directory.CreateDirectory(Path.Combine(PathUtils.GetAppDataPath(), "Daten-é€😀")).FullName;
        var disk = new DiskInfo();
        // A nonzero return means the folder's disk was read; a missing folder returns 0 below.
        Assert.NotEqual(0, info.GetCurrentDiskUsage(folder, ref disk));
        var drive = new DriveInfo(folder);
        Assert.Equal((ulong)drive.TotalSize, disk.TotalDiskSpace);
        Assert.InRange(disk.FreeDiskSpace, 0UL, disk.TotalDiskSpace);
        // Free space may move between the two reads, so a difference of up to 1 << 30 bytes (1
        // GiB) is allowed.
        Assert.True(Math.Abs((double)disk.FreeDiskSpace - drive.AvailableFreeSpace) < 1 << 30);
        Assert.Equal(0, info.GetCurrentDiskUsage(Path.Combine(folder, "missing"), ref disk));

        var memory = new MemoryInfo();
        Assert.NotEqual(0, info.GetMemoryInfo(ref memory));
        // MemTotal in /proc/meminfo is in kB, so it is multiplied by 1024 to compare with the byte
        // count.
        var memTotalKb = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
        Assert.Equal(ulong.Parse(memTotalKb) * 1024, memory.TotalPhysicalMemory);
        Assert.InRange(memory.FreePhysicalMemory, 1UL, memory.TotalPhysicalMemory);
        // MemoryInfo also carries a disk total, which matches the drive holding the folder.
        Assert.Equal((ulong)drive.TotalSize, memory.TotalDiskSpace);
    }
}
