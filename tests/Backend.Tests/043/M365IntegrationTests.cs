/*
 * Runs the Microsoft 365 sync host end to end against PlayedCloud and checks what lands in the
 * phone system. Each test writes a configuration with Configure, lays out directory users, events
 * or subscriptions in Cloud, starts M365Host, and waits for a scheduler group to run before
 * asserting. Results are read from three places: extension properties and parameters through Ps,
 * Quartz triggers through Host.Scheduler, and the recorded HTTP traffic through Cloud.Sent and
 * Cloud.Graph. Some tests then change a parameter, an extension, a group or a cloud user while the
 * host is running, and poll with M365Host.Until for the effect.
 */
using System.Net;
using System.Text.Json.Nodes;
using Graph.Access.Configuration;
using Integration.Microsoft365;
using Integration.Microsoft365.Events.Interproc;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Notifications.Models;
using Integration.Microsoft365.Synchronization;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part043;

/// <summary>The part as its programs start it (M365Host), against the played sign-in service and Graph.</summary>
public sealed class M365IntegrationTests : M365TestBase
{
    /// <summary>
    /// Quartz group of the recurring sync trigger, and the group whose runs WaitExecuted counts;
    /// its value is the service class name.
    /// </summary>
    const string SyncGroup = nameof(Microsoft365IntegrationService);

    /// <summary>
    /// Counts the subscription POSTs whose body names the notifications path; after one run it is 1
    /// and after a second run it is 2, so the tests treat it as the number of sync runs that
    /// reached the subscription test.
    /// </summary>
    int TestSubscriptions => Cloud.Graph.Count(r => r.Method == HttpMethod.Post && r.Path == "/v1.0/subscriptions" && r.Body.Contains("/m365/notifications"));

    [Fact]
    public async Task Sync_trigger_at_stored_time_fired_at_start_and_on_configuration_update()
    {
        // The configuration is written before Start, so the host sees it on its first read.
        Configure();
        // The stored "06:30" is expected back as the trigger's StartTimeOfDay of 6 h 30 min.
        Ps.SetParameter("OFFICE365_SYNC_TIME", "06:30");
        Host = await M365Host.Start(Cloud);

        var trigger = (IDailyTimeIntervalTrigger)await Host.Scheduler.GetTrigger(new TriggerKey("SOLLAVEXRecurringSyncTrigger", SyncGroup));
        Assert.Equal(new TimeOfDay(6, 30), trigger.StartTimeOfDay);
        // A run is awaited right after start even though the daily time is 06:30, so the host also
        // runs once at start-up.
        await Host.WaitExecuted(SyncGroup);
        Assert.Equal(1, TestSubscriptions);

        // Writing the configuration back with only one flag changed is expected to cause a second
        // run; WaitExecuted with 2 waits for it.
        var repository = Host.Get<IMicrosoft365ConfigurationRepository>();
        var config = repository.ReadFreshConfig();
        config.Public.ADUsers.SyncGuestUsers = true;
        repository.WriteConfig(config);

        await Host.WaitExecuted(SyncGroup, 2);
        Assert.Equal(2, TestSubscriptions);
    }

    [Fact]
    public async Task Not_configured_run_asks_nothing_and_a_bad_sync_time_is_written_back_as_five()
    {
        // An empty tenant id makes the configuration incomplete, so the run must not sign in or
        // call Graph.
        Configure(c => c.TenantId = "");
        // An unparseable time is expected to be replaced by 5:00 both in the parameter
        // ("05:00:00") and in the trigger.
        Ps.SetParameter("OFFICE365_SYNC_TIME", "abc");
        Host = await M365Host.Start(Cloud);

        await Host.WaitExecuted(SyncGroup);
        Assert.Equal("05:00:00", Ps.GetParameterValue("OFFICE365_SYNC_TIME"));
        var trigger = (IDailyTimeIntervalTrigger)await Host.Scheduler.GetTrigger(new TriggerKey("SOLLAVEXRecurringSyncTrigger", SyncGroup));
        Assert.Equal(new TimeOfDay(5, 0), trigger.StartTimeOfDay);
        // Sent covers every host, so an empty list means neither the sign-in service nor Graph was
        // asked.
        Assert.Empty(Cloud.Sent);
        Assert.Null(Ps.GetParameterValue("OFFICE365_STATUS"));
    }

    [Fact]
    public async Task Sync_creates_updates_and_unlinks_extensions_sorts_subscriptions_and_skips_contacts_and_events_unlicensed()
    {
        // Contacts, events and shared mailboxes are switched on so that the later DoesNotContain
        // checks show that the missing licence, and not the configuration, keeps them off.
        Configure(c =>
        {
            c.Public.ADUsers.SyncPersonalContacts = true;
            c.Public.ADUsers.SyncEvents = true;
            c.Public.SharedMailboxesSync.IsEnabled = true;
        });
        // This extension is linked only by UPN; the sync is expected to fill in its user id, its
        // names and its Exchange flag.
        var byUpn = NewExtension(e => e.SetProperty("AZURE_UPN", "ann@m365.example"));
        // This extension is linked to a user id that the played directory lacks; the sync is
        // expected to clear both link properties.
        var gone = NewExtension(e =>
        {
            e.SetProperty("AZURE_USER_ID", "id-gone");
            e.SetProperty("AZURE_AD_USER", "1");
        });
        var ann0 = PlayedCloud.User("id-ann", "ann@m365.example", "Ann", "Archer");
        ann0["businessPhones"] = new JsonArray("+49 (30) 12345");
        // Before the TEAMS_NUMBER assertion, this user gets an extra enabled plan entry and a
        // business phone.
        ann0["assignedPlans"]!.AsArray().Add(new JsonObject { ["service"] = "MicrosoftCommunicationsOnline", ["capabilityStatus"] = "Enabled", ["servicePlanId"] = "4828c8ec-dc2e-4779-b502-87ac9ce28ab7" });
        Cloud.Users.Add(ann0);
        // This user has neither givenName nor surname, and the test expects no extension linked to
        // it.
        var shared = PlayedCloud.User("id-sales", "sales@m365.example", null, null);
        shared.Remove("givenName");
        shared.Remove("surname");
        Cloud.Users.Add(shared);
        // With exchange false the user has no plans; it still gets a new extension, but
        // HAS_EXCHANGE_LICENSE stays unset.
        Cloud.Users.Add(PlayedCloud.User("id-bob", "bob@m365.example", "Bob", "Baker", exchange: false));
        // A Guest user gets no extension under this configuration.
        Cloud.Users.Add(PlayedCloud.User("id-guest", "guest@m365.example", "Gus", "Guest", type: "Guest"));
        var root = "https://127.0.0.1:5443";
        // There are two /users subscriptions that expire in 2 h and 5 h; only the later one,
        // "new-users", is expected to survive, extended past one day.
        Cloud.Subscriptions["old-users"] = new JsonObject { ["id"] = "old-users", ["resource"] = "/users", ["notificationUrl"] = root + "/m365/users",
            ["changeType"] = "updated,deleted", ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(2).ToString("o") };
        Cloud.Subscriptions["new-users"] = new JsonObject { ["id"] = "new-users", ["resource"] = "/users", ["notificationUrl"] = root + "/m365/users",
            ["changeType"] = "updated,deleted", ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(5).ToString("o") };
        // There are two identical contacts subscriptions for one user; with contacts unlicensed,
        // both are expected to be deleted.
        foreach (var id in new[] { "contacts-1", "contacts-2" })
            Cloud.Subscriptions[id] = new JsonObject { ["id"] = id, ["resource"] = "Users/ann@m365.example/contacts", ["notificationUrl"] = root + "/m365/ann@m365.example/contacts",
                ["changeType"] = "created,updated,deleted", ["expirationDateTime"] = DateTimeOffset.UtcNow.AddDays(2).ToString("o") };

        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        var ann = Reload(byUpn);
        Assert.Equal(("Ann", "Archer", "id-ann", "1"), (ann.FirstName, ann.LastName, ann.GetPropertyValue("AZURE_USER_ID"), ann.GetPropertyValue("HAS_EXCHANGE_LICENSE")));
        // The business phone "+49 (30) 12345" loses its spaces and brackets, giving "+493012345",
        // and ";ext=" plus the extension number is appended.
        Assert.Equal("+493012345;ext=" + ann.Number, ann.GetPropertyValue("TEAMS_NUMBER"));
        Assert.Empty(Linked("id-sales"));
        var bob = Assert.Single(Linked("id-bob"));
        // New extensions take numbers from StartingExtensionNumber "439000", so the number starts
        // with "439".
        Assert.StartsWith("439", bob.Number);
        Assert.Equal(("Bob", "bob@m365.example", null), (bob.FirstName, bob.EmailAddress, bob.GetPropertyValue("HAS_EXCHANGE_LICENSE")));
        // The new extension is added to Made so that DisposeAsync deletes it.
        Made.Add(bob);
        Assert.Empty(Linked("id-guest"));
        Assert.Null(Reload(gone).GetPropertyValue("AZURE_USER_ID"));
        Assert.Null(Reload(gone).GetPropertyValue("AZURE_AD_USER"));
        Assert.NotNull(Ps.GetParameterValue("OFFICE365_STATUS"));
        Assert.NotNull(Ps.GetParameterValue("OFFICE365_EXT_STATUS"));

        // the test subscription is made and removed; of the two users subscriptions the latest is
        // kept and extended, duplicates and subscriptions no synced user keeps are deleted
        var kept = Assert.Single(Cloud.Subscriptions.Values);
        Assert.Equal("new-users", (string)kept["id"]);
        Assert.True(DateTimeOffset.Parse((string)kept["expirationDateTime"]) > DateTimeOffset.UtcNow.AddDays(1));
        // The notifications URL uses the host of WEB_ROOT_EXT_SEC with the port from
        // ALTERNATE_HTTPS_EXT_PORT (5443), as set up in M365TestBase.
        Assert.Contains(Cloud.Graph, r => r.Method == HttpMethod.Post && r.Body.Contains("\"https://127.0.0.1:5443/m365/notifications\""));
        // no licence: no contacts (personal or shared mailbox), no calendar, no per-user subscriptions
        Assert.DoesNotContain(Cloud.Graph, r => r.Path.Contains("/contacts") && r.Method == HttpMethod.Get || r.Path.Contains("calendarView"));
        Assert.DoesNotContain(Cloud.Graph, r => r.Method == HttpMethod.Post && (r.Body.Contains("/contacts") || r.Body.Contains("calendar")));
        // The token is requested from the tenant written by Configure.
        Assert.Contains(Cloud.Sent, r => r.Uri.ToString() == "https://login.microsoftonline.com/tenant-43/oauth2/v2.0/token");
    }

    [Fact]
    public async Task Failing_subscription_test_syncs_users_without_subscriptions()
    {
        Configure();
        // Every POST to /subscriptions now fails with 403, and that includes the test
        // subscription.
        Cloud.SubscriptionRefusal = HttpStatusCode.Forbidden;
        Cloud.Users.Add(PlayedCloud.User("id-cid", "cid@m365.example", "Cid", "Cole"));

        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        Made.Add(Assert.Single(Linked("id-cid")));
        // The single POST is the refused test subscription; no user subscription is attempted
        // after it, yet the user is still linked.
        var posts = Cloud.Graph.Where(r => r.Method == HttpMethod.Post).ToArray();
        Assert.Single(posts);
        Assert.Contains("/m365/notifications", posts[0].Body);
    }

    [Fact]
    public async Task Sign_in_refused_through_the_real_client_factory_stops_the_sync_before_graph()
    {
        Configure();
        // The token endpoint now answers 400 invalid_client, and that answer reaches the host
        // through its real HTTP client factory.
        Cloud.RefuseSignIn = true;
        Cloud.Users.Add(PlayedCloud.User("id-dee", "dee@m365.example", "Dee", "Dunn"));

        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        Assert.Contains(Cloud.Sent, r => r.Uri.AbsolutePath == "/tenant-43/oauth2/v2.0/token");
        // No Graph request at all shows that the run stops as soon as sign-in fails.
        Assert.Empty(Cloud.Graph);
        Assert.Empty(Linked("id-dee"));
        Assert.NotNull(Ps.GetParameterValue("OFFICE365_STATUS"));
        // the failed run is reported to status readers, not stored as a cleared status
        Assert.False(Ps.GetMicrosoft365Status().IsOk);
    }

    [Fact]
    public async Task No_more_numbers_stops_creation_but_not_updates()
    {
        // Numbering starts at 7, and 7, 8 and 9 are all taken, so no free number is left for new
        // extensions.
        Configure(c => c.Public.ADUsers.StartingExtensionNumber = "7");
        // A number is created only if it is missing; any that already exist are left alone and are
        // not added to Made.
        foreach (var number in new[] { "7", "8", "9" })
            if (Ps.GetDNByNumber(number) == null)
                Save(Ps.GetTenant().CreateExtension(number));
        var eve = NewExtension(e => e.SetProperty("AZURE_UPN", "eve@m365.example"));
        Cloud.Users.Add(PlayedCloud.User("id-new1", "new1@m365.example", "New", "One"));
        Cloud.Users.Add(PlayedCloud.User("id-eve", "eve@m365.example", "Eve", "Evans"));
        Cloud.Users.Add(PlayedCloud.User("id-new2", "new2@m365.example", "New", "Two"));

        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        // The existing extension is still renamed, so running out of numbers only blocks creation.
        Assert.Equal("Eve", Reload(eve).FirstName);
        Assert.Empty(Linked("id-new1"));
        Assert.Empty(Linked("id-new2"));
    }

    [Fact]
    public async Task Multicompany_mode_keeps_one_tenant_trigger_per_group_and_no_general_sync()
    {
        Configure();
        // In multicompany mode the host schedules one trigger per group that has a tenant, and no
        // trigger in SyncGroup.
        Ps.SetParameter("MULTICOMPANYMODE", "1");
        // The GUID suffix keeps the group name unique between runs.
        var group = Save(Ps.GetTenant().CreateGroup("m365 " + Guid.NewGuid().ToString("N"), []));
        group.SetProperty("MICROSOFT365_TENANT", "{\"Tenant\":\"tenant-a\"}");
        group.Save();
        Cloud.Users.Add(PlayedCloud.User("id-fay", "fay@m365.example", "Fay", "Fox"));

        Host = await M365Host.Start(Cloud);
        // The tenant trigger is keyed by the group id in group "Microsoft365TenantService" and
        // carries the id in JobDataMap under "GroupId".
        var key = new TriggerKey(group.ID.ToString(), "Microsoft365TenantService");
        var trigger = await Host.Scheduler.GetTrigger(key);
        Assert.Equal(group.ID, trigger.JobDataMap.GetInt("GroupId"));
        Assert.Empty(await Host.Scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(SyncGroup)));

        // The group is fetched again before each change. Switching it to tenant-b is expected to
        // start a run in the "DEFAULT" group that signs in against tenant-b and lists users.
        group = (Group)Ps.GetDNByNumber(group.Number);
        group.SetProperty("MICROSOFT365_TENANT", "{\"Tenant\":\"tenant-b\"}");
        group.Save();
        await Host.WaitExecuted("DEFAULT");
        Assert.Contains(Cloud.Sent, r => r.Uri.AbsolutePath == "/tenant-b/oauth2/v2.0/token");
        Assert.Contains(Cloud.Graph, r => r.Path.StartsWith("/v1.0/users?"));

        group = (Group)Ps.GetDNByNumber(group.Number);
        // An empty tenant property is expected to remove the group's trigger; Until polls for
        // that.
        group.SetProperty("MICROSOFT365_TENANT", "");
        group.Save();
        await M365Host.Until(() => Host.Scheduler.GetTrigger(key).Result == null, "tenant trigger removed");
        // Tenant runs never post the notifications test subscription.
        Assert.Equal(0, TestSubscriptions);
    }

    [Fact]
    public async Task Changing_a_sync_flag_resyncs_that_one_user()
    {
        Configure();
        var gil = NewExtension(e => e.SetProperty("AZURE_UPN", "gil@m365.example"));
        Cloud.Users.Add(PlayedCloud.User("id-gil", "gil@m365.example", "Gil", "Gray"));
        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);
        Assert.Equal("Gil", Reload(gil).FirstName);
        // The cloud user changes after the first run, so the new name can only arrive through a
        // later resync of that user.
        Cloud.Users[0]["givenName"] = "Gilbert";

        var ext = Reload(gil);
        // Saving a change to MS365_DISABLE_TEAMS is what is expected to resync this one extension;
        // the assertion checks that Graph was asked for the user by UPN.
        ext.SetProperty("MS365_DISABLE_TEAMS", "1");
        ext.Save();

        await M365Host.Until(() => Reload(gil).FirstName == "Gilbert", "user resynced");
        Assert.Contains(Cloud.Graph, r => r.Path.StartsWith("/v1.0/users/gil@m365.example?"));
    }

    [Fact]
    public async Task An_extension_made_after_start_is_synced_from_its_user()
    {
        Configure();
        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);
        // The user exists only after the start-up run, so the extension created next must be
        // synced on its own.
        Cloud.Users.Add(PlayedCloud.User("id-jo", "jo@m365.example", "Jo", "Jones"));

        var jo = NewExtension(e => e.SetProperty("AZURE_UPN", "jo@m365.example"));

        await M365Host.Until(() => Reload(jo).FirstName == "Jo", "new extension synced");
    }

    [Fact]
    public async Task A_resync_record_reaches_the_consumer_which_schedules_the_users_events()
    {
        Configure();
        Cloud.Users.Add(PlayedCloud.User("id-hal", "hal@m365.example", "Hal", "Hill"));
        // One busy event, from 3 to 4 hours ahead.
        Cloud.Events["hal@m365.example"] = [Event("ev-1", "busy", DateTimeOffset.UtcNow.AddHours(3), DateTimeOffset.UtcNow.AddHours(4))];
        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        // The UPN is passed with a capital letter; the statistic record is expected under the
        // lowercase key. It is expected at once, while the event trigger needs polling.
        Host.Get<IEventSyncProducer>().SyncEvents("Hal@m365.example");

        Assert.Equal("m365", Assert.Single(Ps.InitializeStatistics("S_OFFICE365_CALENDAR"), s => s.Key == "hal@m365.example")["hack"]);
        var job = new JobKey("hal@m365.example", "Microsoft365EventsStorage");
        await M365Host.Until(() => Host.Scheduler.GetTriggersOfJob(job).Result.Count == 1, "event trigger");
        var trigger = Assert.Single(await Host.Scheduler.GetTriggersOfJob(job));
        // Graph's "busy" is expected in the trigger data as "Busy".
        Assert.Equal("Busy", trigger.JobDataMap.GetString("showAs"));
        Assert.Contains(Cloud.Graph, r => r.Path.StartsWith("/v1.0/users/hal@m365.example/calendarView?"));
    }

    [Fact]
    public async Task An_event_trigger_switches_the_profile_until_the_event_ends_unless_presence_sync_owns_it()
    {
        Configure();
        var ivy = NewExtension(e => e.SetProperty("AZURE_UPN", "ivy@m365.example"));
        // The event started a minute ago and ends in an hour, so its trigger fires at once. "oof"
        // is expected to set the "Away" profile until end, within one second.
        var end = DateTimeOffset.UtcNow.AddHours(1);
        Cloud.Users.Add(PlayedCloud.User("id-ivy", "ivy@m365.example", "Ivy", "Irwin"));
        Cloud.Events["ivy@m365.example"] = [Event("ev-2", "oof", DateTimeOffset.UtcNow.AddMinutes(-1), end)];
        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);

        Host.Get<IEventSyncProducer>().SyncEvents("ivy@m365.example");

        await Host.WaitExecuted("Microsoft365EventsStorage");
        var ext = Reload(ivy);
        Assert.Equal("Away", ext.CurrentProfileOverride?.Name);
        Assert.Equal(end.UtcDateTime, ext.OverrideExpiresAt, TimeSpan.FromSeconds(1));

        // With the override reset, PRESENCE_SYNC_PROFILE set and the earlier statistic record
        // removed, the second run of the events job is expected to leave no override.
        ext.ResetCurrentProfileOverride();
        ext.Save();
        Ps.SetParameter("PRESENCE_SYNC_PROFILE", "account");
        Ps.InitializeStatistics("S_OFFICE365_CALENDAR").Single(s => s.Key == "ivy@m365.example").Delete();
        Host.Get<IEventSyncProducer>().SyncEvents("ivy@m365.example");
        await Host.WaitExecuted("Microsoft365EventsStorage", 2);
        Assert.Null(Reload(ivy).CurrentProfileOverride);
    }

    [Fact]
    public async Task Notifications_with_a_wrong_client_state_or_no_licence_are_dropped()
    {
        // Events are enabled, so only the licence check keeps event notifications out.
        Configure(c => c.Public.ADUsers.SyncEvents = true);
        var jay = NewExtension(e => e.SetProperty("AZURE_UPN", "jay@m365.example"));
        Cloud.Users.Add(PlayedCloud.User("id-jay", "jay@m365.example", "Jay", "Jones"));
        Host = await M365Host.Start(Cloud);
        await Host.WaitExecuted(SyncGroup);
        // The surname changes after the first run and becomes visible only when a users
        // notification makes the host fetch the user again.
        Cloud.Users[0]["surname"] = "Jameson";
        var processor = Host.Get<IMicrosoft365NotificationProcessor>();
        var secrets = Host.Get<IMicrosoft365SubscriptionSecretManager>();
        var usersState = ((JsonObject)Cloud.Subscriptions.Values.Single(s => (string)s["resource"] == "/users"))["clientState"]!.GetValue<string>();
        // The /users clientState is the lowercase hex SHA-256 of the UTF-8 bytes of
        // OFFICE365_NOTIFICATION_SECRET followed by a fixed address.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Ps.GetParameterValue("OFFICE365_NOTIFICATION_SECRET") + "nowhere@company.example"))), usersState);
        Notification<PlainResourceData>[] Users(string state) =>
            [new() { ChangeType = "updated", ClientState = state, Resource = "Users/id-jay", ResourceData = new() { Id = "id-jay" } }];
        // Counts the Graph requests for this user by id, which are the fetches caused by
        // notifications.
        int asked() => Cloud.Graph.Count(r => r.Path.StartsWith("/v1.0/users/id-jay"));

        // The notification with the wrong state is sent first. A count of exactly 1 after the
        // right one is applied shows that only one of the two fetched the user.
        processor.ProcessUsersNotificationAsync(Users("wrong"));
        processor.ProcessUsersNotificationAsync(Users(usersState));
        await M365Host.Until(() => Reload(jay).LastName == "Jameson", "user notification applied");
        Assert.Equal(1, asked());

        // The client state comes from the same secret manager the host uses, so only the licence
        // can stop this notification.
        var events = new Notification<PlainResourceData>[] { new() { ChangeType = "created", ClientState = secrets.GetClientHash("jay@m365.example"), ResourceData = new() { Id = "e" } } };
        // the webhook passes the licence service's answer, which is no here
        var licensed = Host.Get<QuareZa.ILicenseService>().IsProfessional;
        Assert.False(licensed);
        // With no licence, neither the correctly hashed notification nor the wrongly stated one
        // may write a calendar statistic record.
        processor.ProcessEventNotificationAsync("jay@m365.example", events, licensed);
        processor.ProcessEventNotificationAsync("jay@m365.example", [new() { ChangeType = "created", ClientState = "wrong" }], licensed);
        Assert.DoesNotContain(Ps.InitializeStatistics("S_OFFICE365_CALENDAR"), s => s.Key == "jay@m365.example");
    }

    /// <summary>
    /// Builds a Graph-shaped event whose start and end are UTC times with seven fractional digits
    /// and the time zone "UTC".
    /// </summary>
    static JsonObject Event(string id, string showAs, DateTimeOffset start, DateTimeOffset end) => new()
    {
        ["id"] = id, ["subject"] = "meeting", ["showAs"] = showAs, ["isCancelled"] = false,
        ["start"] = new JsonObject { ["dateTime"] = start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
        ["end"] = new JsonObject { ["dateTime"] = end.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
    };
}
