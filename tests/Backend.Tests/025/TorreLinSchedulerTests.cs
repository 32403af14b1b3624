/*
 * Checks the background workers that react to configuration changes made while the program runs.
 * Most tests first wait for the scheduled-reports service to start, then write extensions,
 * parameters, connections or queues to the shared store. They poll the store or the program log
 * until the worker's effect appears. Tests that change global parameters snapshot them first and
 * restore them in a finally block. Tests that create objects delete them the same way, so later
 * tests see the original configuration.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// Workers of the same run that follow the configuration: the office-hours scheduler of the extensions, the
/// hot-desking manager, the SBC checker, the push of ringing calls, the split-DNS conversion,
/// the phone service's clean-up of SBCs paired with no phone,
/// the public and local address updater.
/// </summary>
public sealed partial class TorreLinTests
{
    [Fact]
    public async Task ExtensionScheduler_OfficeHoursBegin_SwitchesTheExtensionToAvailableAndLiftsItsInternalFlag()
    {
        // Waiting for this log line means the workers have started before the extensions are
        // configured; otherwise the half-minute window below could pass before the scheduler is
        // watching.
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var extension = Part058.ExtensionUtilsHost.NewExtension();
        // a second one with internal-only (16) alone
        var internalOnly = Part058.ExtensionUtilsHost.NewExtension();
        try
        {
            // auto-switching of the profile (2) and internal-only outside office hours (16), out of office now,
            // its own office hours beginning half a minute from now in its group's local time
            extension.SetExtensionOfficeHoursProperties(2 | 16);
            // Single throws unless exactly one forwarding profile has this name, so the test fails
            // early if the profile set differs.
            extension.CurrentProfile = extension.FwdProfiles.Single(p => p.Name == "Out of office");
            extension.Internal = true;
            // The start is taken in the extension's own local time rather than the machine's, so
            // the window opens 30 seconds from now whatever the group's time zone is. For example,
            // 09:15:00 local gives hours of 09:15:30 to 10:15:30 on that weekday.
            var begin = extension.GetLocalTime().AddSeconds(30);
            var hours = new Schedule(RuleHoursType.SpecificHours);
            hours.Add(begin.DayOfWeek, begin.TimeOfDay, begin.TimeOfDay + TimeSpan.FromHours(1));
            extension.Hours = hours;
            extension.Save();
            // Has only the internal-only bit and no profile switching, so only its Internal flag
            // is expected to change.
            internalOnly.SetExtensionOfficeHoursProperties(16);
            internalOnly.Internal = true;
            begin = internalOnly.GetLocalTime().AddSeconds(30);
            hours = new Schedule(RuleHoursType.SpecificHours);
            hours.Add(begin.DayOfWeek, begin.TimeOfDay, begin.TimeOfDay + TimeSpan.FromHours(1));
            internalOnly.Hours = hours;
            internalOnly.Save();

            // The pattern match fails, and polling continues, while the number resolves to null or
            // to a DN that isn't an Extension. Both the profile switch and the cleared flag must
            // hold at the same time.
            await run.Until(() => Ps.GetDNByNumber(extension.Number) is Extension e && e.CurrentProfile?.Name == "Available" && !e.Internal, 120);
            // The second extension is checked only for its flag, since profile switching was not
            // enabled for it.
            await run.Until(() => Ps.GetDNByNumber(internalOnly.Number) is Extension e && !e.Internal, 60);
        }
        finally
        {
            // Both extensions are deleted even if a wait fails, so they don't leak into other
            // tests.
            extension.Delete();
            internalOnly.Delete();
        }
    }

    [Fact]
    public async Task HotDeskingManager_UserLogsIntoADesk_IsLoggedAsLoggedIntoThatDesk()
    {
        // (the last worker to start: it listens once it has counted the desks)
        await run.Until(() => LogSoFar().Contains("HD desks in the system"));
        // The random six-digit suffix, from 100000 to 999999, keeps repeated runs from colliding
        // on a desk number.
        var desk = Ps.GetTenant().CreateExtension("HD" + Random.Shared.Next(100000, 999999));
        desk.Save();
        var user = Part058.ExtensionUtilsHost.NewExtension();
        try
        {
            // The assignment is made only after the manager logs that it has added the desk; an
            // assignment on a desk it doesn't track yet would not be expected to produce the login
            // event.
            await run.Until(() => LogSoFar().Contains(desk.Number + " Added"));
            // Reloads the desk from the store before changing it, so the property is set on the
            // stored object rather than the one created above.
            desk = (Extension)Ps.GetDNByNumber(desk.Number);
            desk.SetProperty("HOTDESKING_ASSIGNMENT", user.Number);
            desk.Save();

            // Matches the event on its id and on all three arguments in order, so an event for
            // another user or desk doesn't satisfy the wait.
            await run.Until(() => Ps.GetAll<EventLogEntry>().Any(e => e.EventId == 10035 && e.Args.SequenceEqual([user.Number, "logged into", desk.Number])));
            // the desk has no phone to reboot
            await run.Until(() => LogSoFar().Contains(desk.Number + " No phone found!"));
        }
        finally
        {
            desk.Delete();
            user.Delete();
        }
    }

    [Fact]
    public async Task SbcChecker_AtStart_BindsThePhoneBehindAnSbcToTheSbcOfItsAddressAndMarksItDone()
    {
        // The parameter equal to "1" marks that the checker has finished its pass, so the phone's
        // binding is read only after that.
        await run.Until(() => Ps.GetParameterValue("SBC_PHONES_REASSIGNED") == "1");
        var owner = (Extension)Ps.GetDNByNumber(run.SbcPhoneOwner.Number);
        // Single requires the owner to have exactly one phone. The SBC name read from that phone's
        // device must be the fixture's SBC id.
        Assert.Equal(run.SbcId, SOLLAVEX.Configuration.Templates.LocalPhoneDevice.GetPhoneDevice(owner.PhoneDevices.Single()).SbcName);
        Assert.Contains("is now assigned by IP match " + run.SbcIp, LogSoFar());
    }

    [Fact]
    public async Task PushCalls_RingingCallUnderTheRefusingLicence_SendsNoPush()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var before = LogSoFar().Length;
        // A call in Dialing state, saved as an active connection, stands for a ringing call toward
        // the push owner's extension.
        var ringing = new ActiveConnection
        {
            CallID = Random.Shared.Next(100000, 999999),
            InternalParty = Ps.GetDNByNumber(run.PushOwner.Number),
            ExternalParty = "5550999",
            Status = ConnectionStatus.Dialing
        };
        ringing["public_push_pickupinfo"] = "pickup-" + run.Tag;
        ringing["public_push_callerid"] = "5550999";
        // The device contact points at the loopback address on the standard SIP port.
        ringing["devcontact"] = "sip:" + run.PushOwner.Number + "@127.0.0.1:5060";
        ringing.Save();
        try
        {
            // Searches only the log written since the call was saved, so an earlier licence
            // message doesn't end the wait. Math.Min keeps the slice start within the current
            // length if LogSoFar returns a shorter text.
            await run.Until(() => LogSoFar()[Math.Min(before, LogSoFar().Length)..].Contains("licenseService.IsMaintenanceExpired == true"));
            // The absence of a push can't be awaited, so the test waits a fixed two seconds before
            // asserting that nothing arrived.
            await Task.Delay(2000);
            Assert.Empty(run.Push.Received);
        }
        finally
        {
            ringing.Delete();
        }
    }

    [Fact]
    public async Task SplitDnsModeService_ConversionRequested_MovesLocalProvisioningAndTheDomainToThePublicAddress()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        string[] names = ["PBXPUBLICIP", "DEFAULTLOCALIP", "SIPDOMAIN", "SIPDOMAIN2", "INST_ERPINTERNALFQDN", "SPLITDNSMODESTATE", "SPLITDNSMODEPROGRESS",
            "WEB_ROOT_LOCAL", "WEB_ROOT_LOCAL_SEC", "MYPHONE_LINK_LOCAL", "MYPHONE_LINK_LOCAL_SEC", "REPORTER_LINK_LOCAL", "REPORTER_LINK_LOCAL_SEC",
            "PROVISIONING_LINK_LOCAL", "PROVISIONING_LINK_LOCAL_SEC", "MANAGEMENT_LINK_LOCAL", "MANAGEMENT_LINK_LOCAL_SEC"];
        // Snapshots every parameter the conversion may touch; a null value means the parameter
        // didn't exist and is deleted again in the finally block.
        var saved = names.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        var publicIp = "203.0.113." + Random.Shared.Next(1, 250);
        var localIp = "192.0.2." + Random.Shared.Next(100, 250);
        var extension = Part058.ExtensionUtilsHost.NewExtension();
        try
        {
            Ps.SetParameter("PBXPUBLICIP", publicIp);
            Ps.SetParameter("DEFAULTLOCALIP", localIp);
            Ps.SetParameter("SIPDOMAIN2", "split-" + run.Tag + ".test.local");
            Ps.SetParameter("PROVISIONING_LINK_LOCAL", "https://split-" + run.Tag + ".test.local:5001/provisioning/");
            // Gives the extension a template whose local interface is the local address, so the
            // conversion is expected to rewrite it to the public one.
            extension.SetProperty("MYPHONETEMPLATEINFO", "<info><LocalInterface>" + localIp + "</LocalInterface></info>");
            extension.Save();
            // Setting the state to "1" starts the conversion; the wait below expects it to reach
            // "3".
            Ps.SetParameter("SPLITDNSMODESTATE", "1");

            // (the state is set first, the domain and the links after it)
            await run.Until(() => Ps.GetParameterValue("SPLITDNSMODESTATE") == "3"
                && Ps.GetParameterValue("PROVISIONING_LINK_LOCAL") == "https://" + publicIp + ":5001/provisioning/", 120);
            // Progress is checked only after state "3" and the moved link are both seen, so it
            // must read exactly "100.00" by then.
            Assert.Equal("100.00", Ps.GetParameterValue("SPLITDNSMODEPROGRESS"));
            Assert.Equal(publicIp, Ps.GetParameterValue("SIPDOMAIN"));
            // Reloads the extension so the property is read from the store as the worker left it.
            Assert.Contains("<LocalInterface>" + publicIp + "</LocalInterface>", ((Extension)Ps.GetDNByNumber(extension.Number)).GetPropertyValue("MYPHONETEMPLATEINFO"));
        }
        finally
        {
            extension.Delete();
            // Restoring runs after the extension is deleted and even when an assertion failed.
            foreach (var (name, value) in saved)
                if (value == null)
                    Ps.DeleteParameter(name);
                else
                    Ps.SetParameter(name, value);
        }
    }

    [Fact]
    public async Task PhoneService_AtStart_RemovesTheSbcPairedWithARouterPhoneNoExtensionHas()
    {
        // Waits until no SBC statistics record has the orphan's name; the fixture's bound SBC must
        // survive the same clean-up.
        await run.Until(() => Ps.GetAllStatisticsRecords("S_SBC").All(s => s.GetName() != run.OrphanSbcId));
        Assert.Contains(Ps.GetAllStatisticsRecords("S_SBC"), s => s.GetName() == run.SbcId);
        Assert.Contains("Removing orphan SBC 'Router " + run.Tag + "'", LogSoFar());
    }

    [Fact]
    public async Task PublicIpUpdater_StaticPublicAddressAndNewLocalAddress_SetTheMediaServerAddressAndMoveThePhones()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        string[] names = ["STUNDISABLED", "STUN_RESOLVED_PUBLIC_IP", "DEFAULTLOCALIP", "DEFAULT_CONFIGURED_PUBLIC_IP", "MS_BLINDEXTPORTS", "CMEXTERNALADDRESS",
            "MSEXTERNALADDRESS", "SIPDOMAIN2", "WEB_ROOT_LOCAL", "WEB_ROOT_LOCAL_SEC", "MYPHONE_LINK_LOCAL", "MYPHONE_LINK_LOCAL_SEC", "REPORTER_LINK_LOCAL",
            "REPORTER_LINK_LOCAL_SEC", "PROVISIONING_LINK_LOCAL", "PROVISIONING_LINK_LOCAL_SEC", "MANAGEMENT_LINK_LOCAL", "MANAGEMENT_LINK_LOCAL_SEC"];
        var saved = names.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        var publicIp = "203.0.113." + Random.Shared.Next(1, 250);
        var oldLocal = "192.0.2." + Random.Shared.Next(1, 100);
        var newLocal = "192.0.2." + Random.Shared.Next(100, 250);
        var extension = Part058.ExtensionUtilsHost.NewExtension();
        try
        {
            // a static public address (STUN off), already the configured one (a new one is reported to the outside FQDN
            // service, which retries for minutes), and a local address this machine doesn't have
            Ps.SetParameter("DEFAULT_CONFIGURED_PUBLIC_IP", publicIp);
            Ps.SetParameter("STUNDISABLED", "1");
            Ps.SetParameter("STUN_RESOLVED_PUBLIC_IP", publicIp);
            Ps.SetParameter("DEFAULTLOCALIP", oldLocal);
            // Both external addresses and the blind-ports flag are expected once the updater has
            // applied the static public address.
            await run.Until(() => Ps.GetParameterValue("MSEXTERNALADDRESS") == publicIp);
            Assert.Equal(publicIp, Ps.GetParameterValue("CMEXTERNALADDRESS"));
            Assert.Equal("1", Ps.GetParameterValue("MS_BLINDEXTPORTS"));

            // a phone on the old local address: moved with it
            extension.PhoneDevices = [new PhoneDevice { MAC = "0e25" + run.Tag[..8], TemplateFilename = "yealink.xml", ProvisioningFilename2 = "T46", Interface = oldLocal }];
            extension.Save();
            // Gives the saved phone a second before the local address changes.
            await Task.Delay(1000);
            Ps.SetParameter("DEFAULTLOCALIP", newLocal);
            // The phone counts as moved when its stored interface equals the new local address.
            await run.Until(() => ((Extension)Ps.GetDNByNumber(extension.Number)).PhoneDevices.Single().Interface == newLocal);
        }
        finally
        {
            extension.Delete();
            foreach (var (name, value) in saved)
                if (value == null)
                    Ps.DeleteParameter(name);
                else
                    Ps.SetParameter(name, value);
        }
    }

    [Fact]
    public async Task PublicIpUpdater_NewPublicAddress_IsReportedToTheFqdnServiceAndStored()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        string[] names = ["STUNDISABLED", "STUN_RESOLVED_PUBLIC_IP", "DEFAULT_CONFIGURED_PUBLIC_IP", "MS_BLINDEXTPORTS", "CMEXTERNALADDRESS", "MSEXTERNALADDRESS",
            "SIPPORT", "MANAGEMENT_LINK_EXT", "MANAGEMENT_LINK_EXT_SEC", "TNL_CLIENT_LISTEN_PORT", "INST_ERPEXTERNALFQDN", "INST_ERPFQDNCODE"];
        var saved = names.ToDictionary(n => n, n => Ps.GetParameterValue(n));
        // The old octet ranges from 1 to 119 and the new one from 130 to 249, so setting the new
        // address is always a real change.
        var oldIp = "203.0.113." + Random.Shared.Next(1, 120);
        var newIp = "203.0.113." + Random.Shared.Next(130, 250);
        try
        {
            // the system's domain name and the ports the request to the FQDN service carries, and a static public address
            // already configured
            Ps.SetParameter("INST_ERPEXTERNALFQDN", "pbx-" + run.Tag + ".test.local");
            Ps.SetParameter("INST_ERPFQDNCODE", "de");
            Ps.SetParameter("SIPPORT", "5060");
            Ps.SetParameter("MANAGEMENT_LINK_EXT", "http://pbx-" + run.Tag + ".test.local:5000/");
            Ps.SetParameter("MANAGEMENT_LINK_EXT_SEC", "https://pbx-" + run.Tag + ".test.local:5001/");
            Ps.SetParameter("TNL_CLIENT_LISTEN_PORT", "5090");
            Ps.SetParameter("DEFAULT_CONFIGURED_PUBLIC_IP", oldIp);
            Ps.SetParameter("STUNDISABLED", "1");
            Ps.SetParameter("STUN_RESOLVED_PUBLIC_IP", oldIp);
            // Waits until the old address has been applied, so the change below is seen as a new
            // address rather than the first one.
            await run.Until(() => Ps.GetParameterValue("MSEXTERNALADDRESS") == oldIp);

            // a new one: reported to the FQDN service (through the proxy), then stored as the configured one
            Ps.SetParameter("STUN_RESOLVED_PUBLIC_IP", newIp);
            // The configured address is expected to change only after the report, so it is read
            // before the request is inspected.
            await run.Until(() => Ps.GetParameterValue("DEFAULT_CONFIGURED_PUBLIC_IP") == newIp, 60);
            // Inspects the last request the outside service received. The explicit casts read the
            // JSON values as string and int, so the ports must arrive as numbers.
            var request = System.Text.Json.Nodes.JsonNode.Parse(run.Outside.FqdnRequests.Last())!;
            Assert.Equal(newIp, (string)request["ext_ipv4"]);
            Assert.Equal("de", (string)request["domaincode"]);
            Assert.Equal(5001, (int)request["https_port"]);
            Assert.Equal(5090, (int)request["tunnel_tcp_port"]);
            Assert.Contains("ERP has been updated successfully", LogSoFar());
        }
        finally
        {
            foreach (var (name, value) in saved)
                if (value == null)
                    Ps.DeleteParameter(name);
                else
                    Ps.SetParameter(name, value);
        }
    }

    [Fact]
    public async Task SollavexTasksController_QueuesScheduledTask_TogglesTheQueuesStatisticsReset()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var queue = Ps.GetTenant().CreateQueue("86" + Random.Shared.Next(10000, 99999));
        queue.Name = "Tasks " + run.Tag;
        // a one-time task 15 seconds from now (the program's local time)
        var at = DateTime.Now.AddSeconds(15).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        queue.SetProperty("QUEUESCHEDULEDTASKSEN", "1");
        // Task type 0 with a full date and time is a single run at that moment.
        queue.SetProperty("QUEUESCHEDULEDTASKS", $"<task><id>{Guid.NewGuid()}</id><name>Reset {run.Tag}</name><startAt>{at}</startAt><tasktype>0</tasktype></task>");
        queue.Save();
        try
        {
            // The null-conditional read turns a missing queue into a failed comparison, so polling
            // continues instead of throwing.
            await run.Until(() => Ps.GetByID<Queue>(queue.ID)?.GetPropertyValue("RESET_STATS") == "1", 60);
        }
        finally
        {
            // GetByID is called again so the delete acts on the stored queue, and does nothing if
            // the queue is already gone.
            Ps.GetByID<Queue>(queue.ID)?.Delete();
        }
    }

    [Fact]
    public async Task SollavexTasksController_TaskWithoutARunGivenOne_RunsIt()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var queue = Ps.GetTenant().CreateQueue("87" + Random.Shared.Next(10000, 99999));
        queue.Name = "Tasks " + run.Tag;
        var id = Guid.NewGuid();
        // a weekly task on no day from Sunday (0) to Saturday (6): known, but with no run
        queue.SetProperty("QUEUESCHEDULEDTASKSEN", "1");
        queue.SetProperty("QUEUESCHEDULEDTASKS", $"<task><id>{id}</id><name>Week {run.Tag}</name><startAt>08:00:00</startAt><tasktype>2</tasktype><days><d>7</d></days></task>");
        queue.Save();
        try
        {
            // This log line shows the controller has taken up the weekly task before it is
            // changed.
            await run.Until(() => LogSoFar().Contains("RUN TIME for Timer trigger: Timer Task: Name: Week " + run.Tag));
            await Task.Delay(1000);
            // the same task made a one-time one 15 seconds from now
            var at = DateTime.Now.AddSeconds(15).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // Reloads the queue so the new task list is saved onto the current stored object. The
            // same id is kept, so the controller sees the existing task changed rather than a new
            // one.
            queue = Ps.GetByID<Queue>(queue.ID);
            queue.SetProperty("QUEUESCHEDULEDTASKS", $"<task><id>{id}</id><name>Once {run.Tag}</name><startAt>{at}</startAt><tasktype>0</tasktype></task>");
            queue.Save();
            await run.Until(() => Ps.GetByID<Queue>(queue.ID)?.GetPropertyValue("RESET_STATS") == "1", 60);
        }
        finally
        {
            Ps.GetByID<Queue>(queue.ID)?.Delete();
        }
    }
}
