/*
 * Tests the updater's list building, downloads, template caching, scheduling and licence gate
 * against an UpdaterHost that reads every feed from a local UpdateServer. InitializeAsync points
 * DOWNLOADS_URL at the server, fixes VERSION and serves a one-entry SBC feed before starting the
 * host. Set records original parameter values so DisposeAsync restores them after the host stops.
 * Each test lays out files on the server, calls services resolved through _host.Get, and checks
 * the results together with the server's Requested log. It reads that log under a lock because
 * Serve appends to it from another task. With no licence record loaded, the install tests expect
 * refusal and check that the item's file was never fetched or written.
 */
using _BRIVOLIA.SBC;
using Autofac;
using ProductUpdater.Categories;
using ProductUpdater.Exceptions;
using ProductUpdater.Items;
using ProductUpdater.Schedule;
using ProductUpdater.Services;
using GenericUtilsNet;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part035;

/// <summary>
/// The updater as the management console hosts it (UpdaterHost), reading its feeds from a local
/// update server (DOWNLOADS_URL points there).
/// </summary>
public sealed class ProductUpdaterTests : IAsyncLifetime
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly Dictionary<string, string> _saved = [];
    private readonly UpdateServer _server = new();
    private UpdaterHost _host;

    /// <summary>
    /// One release entry at 1.0.0, served at start so the SBC feed is never missing.
    /// </summary>
    const string SbcFeed = "<updates><update><version>1.0.0</version><type>release</type></update></updates>";

    private void Set(string name, string value)
    {
        if (!_saved.ContainsKey(name))
            _saved[name] = _ps.GetParameterValue(name);
        // Unlike the OS tests' Set, a null value goes straight to SetParameter here; only the
        // restore in DisposeAsync deletes.
        _ps.SetParameter(name, value);
    }

    public async Task InitializeAsync()
    {
        Set("DOWNLOADS_URL", _server.Url);
        Set("VERSION", "20.0.1.100");
        _server.Add("sbc/sbcupdate.xml", SbcFeed);
        _host = await UpdaterHost.Start();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        _server.Dispose();
        foreach (var (name, value) in _saved)
        {
            if (value == null) _ps.DeleteParameter(name);
            else _ps.SetParameter(name, value);
        }
    }

    /// <summary>
    /// Builds a category feed listing a single template by file name, version, name and
    /// description, the shape the gateway and crm sources read.
    /// </summary>
    private static string Feed(string file, string version, string name) =>
        $"<templates><template><fileName>{file}</fileName><version>{version}</version><name>{name}</name><description>{name} template</description></template></templates>";

    /// <summary>
    /// A minimal template whose header carries the version the feed announces.
    /// </summary>
    private static string Template(string version) => $"<template><header><version>{version}</version></header><body/></template>";

    [Fact]
    public async Task Update_list_reads_every_category_from_the_update_server()
    {
        _server.Add("gateway/gatewaytemplate.xml", Feed("gw1.xml", "7", "Gateway One"));
        _server.Add("crm/crmtemplate.xml", Feed("crm1.xml", "3", "Crm One"));

        var list = (await _host.Get<IUpdateService>().BuildListForUpdateAsync(CancellationToken.None)).ToList();

        var gateway = Assert.Single(list, u => u.Category == "gateway");
        Assert.Equal(("Gateway One", "7"), (gateway.Name, gateway.ServerVersion));
        // The assert expects the gateway entry marked out of date at server version 7.
        Assert.True(gateway.OutOfDate);
        Assert.Single(list, u => u.Category == "crm" && u.ServerVersion == "3");
        // Locks the same list Serve locks while adding paths, since requests may still be
        // arriving.
        lock (_server.Requested)
            foreach (var feed in new[] { "phones/phonestemplate.xml", "provider/providertemplate.xml", "messaging/messagingtemplate.xml",
                         "tlscert/certificates.xml", "promptsets/promptsets.xml", "hotfixes/hotfixes.xml", "sbc/sbcupdate.xml" })
                Assert.Contains(feed, _server.Requested);
    }

    [Fact]
    public async Task Update_list_warns_when_the_update_server_is_down()
    {
        // FreePort returns a port nothing listens on, so every feed request fails to connect.
        Set("DOWNLOADS_URL", $"http://127.0.0.1:{Part021.SmtpSink.FreePort()}/");
        var ex = await Assert.ThrowsAsync<ServerUnreachableException>(() =>
            _host.Get<IUpdateService>().BuildListForUpdateAsync(CancellationToken.None));
        // The message is a warning key, not display text.
        Assert.Equal("WARNINGS.UNABLE_REACH_UPDATES_SERVER", ex.Message);
    }

    [Fact]
    public async Task Binary_download_with_a_wrong_md5_is_rejected_and_removed()
    {
        // Files takes raw bytes directly; Add is only for UTF-8 text.
        _server.Files["firmwareupdates/fw.bin"] = [1, 2, 3];
        var target = Path.Combine(TestEnvironment.AppData, "fw-" + Guid.NewGuid().ToString("N") + ".bin");
        // Resolving Owned<IUpdateHandler> ties the handler's lifetime to this using, so it is
        // disposed with its dependencies.
        using var handler = _host.Get<ILifetimeScope>().Resolve<Autofac.Features.OwnedInstances.Owned<IUpdateHandler>>();

        // The first call passes the digest the test expects for the served bytes, and the file is
        // written.
        await handler.Value.LoadBinaryFileAsync("firmwareupdates/fw.bin", target, CancellationToken.None, "5289df737df57326fcdd22597afb1fac");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(target));
        // The second download of the same bytes carries a digest that does not match; it must
        // throw and delete the file the first call left.
        await Assert.ThrowsAsync<UpdateException>(() =>
            handler.Value.LoadBinaryFileAsync("firmwareupdates/fw.bin", target, CancellationToken.None, "00000000000000000000000000000000"));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task Template_download_cancelled_by_its_caller_is_not_cached()
    {
        _server.Add("templates/fxs/list.xml", "<list/>");
        var templates = _host.Get<CachedExceptionDefinitionProvider>();

        // An already-cancelled token makes the first load throw before it completes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => templates.LoadXmlAsync("fxs/list.xml", new CancellationToken(true)));
        // The next load still reaches the server and parses "<list/>", so the cancelled attempt
        // left nothing in the cache.
        Assert.Equal("list", (await templates.LoadXmlAsync("fxs/list.xml", CancellationToken.None)).Root!.Name.LocalName);
    }

    [Fact]
    public async Task Schedule_change_rebuilds_the_pbx_update_trigger()
    {
        var scheduler = _host.Get<IScheduler>();
        // PbxUpdates and General are trigger names under the group named after
        // ScheduledUpdateService.
        var key = new TriggerKey("PbxUpdates", nameof(ScheduledUpdateService));
        // The General trigger already exists once the host has started.
        Assert.NotNull(await scheduler.GetTrigger(new TriggerKey("General", nameof(ScheduledUpdateService))));
        var repository = _host.Get<IUpdateScheduleRepository>();
        var before = repository.ReadSchedule();
        // Writing the current schedule back first makes sure a stored schedule exists before the
        // change below.
        repository.WriteSchedule(before); // the stored schedule exists before it is changed
        try
        {
            // Enables a daily PBX-update run at 03:00 (Monday listed), which should yield a daily
            // time-interval trigger.
            repository.WriteSchedule(new AutoUpdateSchedule
            {
                Options = [new ScheduledOptionsForCategory(ScheduleCategory.UpdatesPbx,
                    new ScheduleOptions(ScheduleType.Daily, [DayOfWeek.Monday], new Time(3, 0)) { Enabled = true })],
            });
            // Uses the async Until below: 200 polls 50 ms apart, about 10 seconds.
            await Until(async () => await scheduler.GetTrigger(key) is IDailyTimeIntervalTrigger, "daily trigger");

            // An empty schedule has no PBX option, so the trigger must disappear.
            repository.WriteSchedule(new AutoUpdateSchedule());
            await Until(async () => await scheduler.GetTrigger(key) == null, "trigger removed");
        }
        finally
        {
            // Restores the schedule read at the start, even when an assert failed.
            repository.WriteSchedule(before);
        }
    }

    [Fact]
    public async Task Scheduled_general_check_installs_nothing_while_the_licence_is_not_reviewed()
    {
        _server.Add("gateway/gatewaytemplate.xml", Feed("gw4.xml", "5", "Gateway Four"));
        _server.Add("gateway/gw4.xml", Template("5"));
        var target = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "gateway", "gw4.xml");

        // Fires the job once by hand with the GeneralCheck category passed as an int in the job
        // data.
        await _host.Get<IScheduler>().TriggerJob(new JobKey(nameof(ScheduledUpdateService)),
            new JobDataMap { { ScheduledUpdateExecutor.ScheduleCategoryKey, (int)ScheduleCategory.GeneralCheck } });

        // The check reads the lists, then stops at the licence: the template is never fetched.
        await Until(() => { lock (_server.Requested) return Task.FromResult(_server.Requested.Contains("gateway/gatewaytemplate.xml")); }, "update lists read");
        // A one-second grace period gives a late template fetch time to show up in Requested
        // before the check.
        await Task.Delay(1000);
        lock (_server.Requested) Assert.DoesNotContain("gateway/gw4.xml", _server.Requested);
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task Start_installs_no_tls_certificate_while_the_licence_is_not_reviewed()
    {
        // A random certificate name keeps files from earlier runs out of the check.
        var name = "sip-" + Guid.NewGuid().ToString("N")[..8] + ".pem";
        _server.Add("tlscert/certificates.xml", $"<doc><item><fileName>{name}</fileName><version>2</version><name>SIP</name><description>SIP certificate</description></item></doc>");
        _server.Add("tlscert/" + name, "certificate 2");
        var certDir = Path.Combine(PathUtils.GetAppDataInstancePath(), "Bin", "Cert");

        // Restarting the host makes its start-up pass read the certificate feed laid out above.
        await _host.DisposeAsync();
        _host = await UpdaterHost.Start();

        // The start reads the certificate list, then its install is refused by the licence.
        await Until(() => { lock (_server.Requested) return Task.FromResult(_server.Requested.Contains("tlscert/certificates.xml")); }, "certificate list read at start");
        // Same one-second grace as in the scheduled check.
        await Task.Delay(1000);
        lock (_server.Requested) Assert.DoesNotContain("tlscert/" + name, _server.Requested);
        Assert.False(File.Exists(Path.Combine(certDir, name)));
    }

    [Fact]
    public async Task Install_is_refused_while_the_licence_is_not_reviewed()
    {
        // No licence record: its review is pending, and updates are not allowed.
        _server.Add("gateway/gatewaytemplate.xml", Feed("gw3.xml", "4", "Gateway Three"));
        _server.Add("gateway/gw3.xml", Template("4"));
        var service = _host.Get<IUpdateService>();
        // Restricting the list to the gateway source leaves exactly one item.
        var gateway = _host.Get<IEnumerable<IUpdateSource>>().First(s => s.Name == "gateway");
        var item = Assert.Single(await service.BuildListForUpdateAsync(CancellationToken.None, gateway));

        // ThrowsAnyAsync because only the message, not the exception type, is asserted.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => service.UpdateAsync([item], CancellationToken.None));
        Assert.Contains("not allowed by license", refused.Message);
        Assert.False(File.Exists(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "gateway", "gw3.xml")));
    }

    [Fact]
    public async Task Connected_sbc_behind_the_released_version_is_listed_and_its_update_not_pushed_without_a_reviewed_licence()
    {
        // A unique key keeps this SBC record apart from others in the shared phone system.
        var key = "t035" + Guid.NewGuid().ToString("N")[..8];
        var stat = _ps.CreateStatistics(SbcParameters.S_SBC, key);
        stat["link"] = key;
        // update() must succeed so that stat.ID refers to a stored record.
        Assert.True(stat.update());
        // Runtime data links the client to the key and reports the SBC running 20.0.3.7.
        var runtime = new SbcRuntimeData(stat.ID) { ["client"] = key, ["version"] = "20.0.3.7" };
        runtime.Save();
        try
        {
            _server.Add("sbc/sbcupdate.xml",
                "<updates><update><version>20.0.4.1</version><type>release</type><description>SBC release</description><resource_name64>sbc-20.0.4.1.deb</resource_name64><pbx_version>20.0</pbx_version></update>" +
                "<update><version>20.0.9.1</version><type>release</type><resource_name64>sbc-other.deb</resource_name64><pbx_version>18.0</pbx_version></update></updates>");
            var service = _host.Get<IUpdateService>();

            var sbcItem = Assert.Single(await service.BuildListForUpdateAsync(CancellationToken.None), u => u.Category == "sbc");
            // The local version is listed as 20.0.3, the first three parts of the reported
            // 20.0.3.7.
            Assert.Equal(("20.0.3", "20.0.4.1"), (sbcItem.LocalVersion, sbcItem.ServerVersion));
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => service.UpdateAsync([sbcItem], CancellationToken.None));
            Assert.Contains("not allowed by license", refused.Message);
            // A refused update must leave no push request queued for this SBC.
            Assert.DoesNotContain(_ps.GetAll<SbcPushRequest>(), p => p.SbcId == stat.ID);
        }
        finally
        {
            // ToList copies the matches before Delete runs, so the collection is not changed while
            // it is being enumerated.
            foreach (var p in _ps.GetAll<SbcPushRequest>().Where(p => p.SbcId == stat.ID).ToList()) p.Delete();
            runtime.Delete();
            stat.Delete();
        }
    }

    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        // 200 polls 50 ms apart: about 10 seconds, half the OS tests' limit.
        for (var i = 0; i < 200; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }
        throw new TimeoutException(what);
    }
}
