/*
 * Tests the scheduled side of the Workspace integration and the directory user sync. It checks the
 * triggers the integration service sets up and that multi-company mode schedules no jobs. It
 * checks how directory watch channels are opened and their secret rotated on renewal, and how a
 * user sync updates existing extensions, creates new ones, assigns departments and saves photos.
 * The constructor resets state much as in WorkspaceEventTests, and also sets a voicemail path and
 * makes sure a "__DEFAULT__" group exists. Tests route directory responses on Played, save a
 * configuration whose UserSyncConfiguration the caller may adjust, and wait with Until.
 */
using System.Text.Json.Nodes;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Google;
using Integration.Google.Configuration;
using Integration.Google.Workspace;
using Integration.Google.Workspace.DirectorySync;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part023.WorkspaceJobs;

namespace Backend.Tests.Part023;

[Collection(Part067.ManagementConsoleCollection.Name)]
public sealed class WorkspaceTests : IClassFixture<WorkspaceJobs>, IDisposable
{
    /// <summary>
    /// Objects added here are deleted in the order added, so an extension is deleted before the
    /// group added after it.
    /// </summary>
    private readonly List<OMObject> _objects = [];

    public WorkspaceTests()
    {
        // What the last test's settings set off ends first.
        Thread.Sleep(1000);
        Played.Clear();
        Prepare();
        Ps.SetParameter(ParameterDefinitions.ExtNoLength, 5);
        // WorkspaceJobs saves VOICEMAILBOX_PATH and puts it back once the class has run.
        Ps.SetParameter("VOICEMAILBOX_PATH", Path.Combine(TestEnvironment.AppData, "voicemail"));
        // The group is made only if missing and is not added to _objects, so it stays for later
        // tests.
        if (Ps.GetGroupByName("__DEFAULT__") == null)
            GroupHelper.CreateGroup(Ps, "__DEFAULT__").Save();
        Resolve<IGoogleCredentialsManager>().SetKey(PlayedGoogle.ServiceAccountKey());
        ResetDirectorySecrets();
    }

    public void Dispose()
    {
        foreach (var o in _objects)
            o.Delete();
    }

    /// <summary>
    /// Same as in WorkspaceEventTests, except that the callback gets only UserSyncConfiguration.
    /// </summary>
    private static void Configure(Action<UserSyncConfiguration> sync = null)
    {
        var config = new GoogleConfiguration { ProjectId = "project-1", CustomerId = "C01" };
        config.UserSyncConfiguration.IsEnabled = true;
        // Each test's settings differ from the last ones (an unchanged value raises no change).
        config.UserSyncConfiguration.SelectedUsers.Add("excluded-" + Guid.NewGuid().ToString("N"));
        sync?.Invoke(config.UserSyncConfiguration);
        Resolve<IGoogleConfigurationRepository>().SaveConfiguration(config);
    }

    /// <summary>
    /// The phones and organizations fields are null when no value is given; a department is sent as
    /// the primary organization, and a phone as a "work" phone.
    /// </summary>
    private static object User(string id, string email, string given, string family, string department = null, string workPhone = null, bool suspended = false) => new
    {
        id,
        primaryEmail = email,
        name = new { givenName = given, familyName = family },
        phones = workPhone == null ? null : new[] { new { type = "work", value = workPhone } },
        organizations = department == null ? null : new[] { new { primary = true, department } },
        suspended
    };

    [Fact]
    public async Task TriggersAreSetAtTheSyncTimeAndAllFireOnAConfigurationChange()
    {
        var scheduler = Resolve<IScheduler>();
        // Both daily triggers start at 06:45, the GW_SYNC_TIME that WorkspaceJobs sets; the
        // directory trigger repeats every four hours instead.
        var users = Assert.IsAssignableFrom<IDailyTimeIntervalTrigger>(await scheduler.GetTrigger(new TriggerKey("SOLLAVEXRecurringSyncTrigger", "GW-UserSync")));
        Assert.Equal(new TimeOfDay(6, 45), users.StartTimeOfDay);
        var calendar = Assert.IsAssignableFrom<IDailyTimeIntervalTrigger>(await scheduler.GetTrigger(new TriggerKey("SOLLAVEXRecurringSyncTrigger", "GW-Calendar")));
        Assert.Equal(new TimeOfDay(6, 45), calendar.StartTimeOfDay);
        var directory = Assert.IsAssignableFrom<ISimpleTrigger>(await scheduler.GetTrigger(new TriggerKey("SOLLAVEXRecurringSyncTrigger", "GW-Directory")));
        Assert.Equal(TimeSpan.FromHours(4), directory.RepeatInterval);

        Played.Route("GET /admin/directory/v1/users", new { users = Array.Empty<object>() });
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        Configure();

        // The user sync lists the directory, the directory job opens its channels, the calendar
        // job (calendar presence off) clears and records its status.
        await Until(() => Played.Requests("GET /admin/directory/v1/users").Count > 0 && Played.Requests("POST /admin/directory/v1/users/watch").Count >= 4);
        // The directory listing is made for the customer "C01" saved by Configure.
        Assert.Equal("C01", PlayedGoogle.Query(Played.Requests("GET /admin/directory/v1/users")[0].Request)["customer"]!.ToString());
        await Until(() => Ps.GetParameterValue("GW_CALENDAR_SYNC_STATUS") == """{"ExceptionMsg":""}""");
    }

    [Fact]
    public async Task NothingIsScheduledInMultiCompanyMode()
    {
        // Each run uses its own scheduler with a unique instance name, so the shared scheduler's
        // jobs are neither counted nor changed; the jobs are read after start, and then the
        // service and scheduler are stopped.
        async Task<IReadOnlyCollection<JobKey>> JobsAfterStart(string multiCompany)
        {
            Ps.SetParameter("MULTICOMPANYMODE", multiCompany);
            var props = new System.Collections.Specialized.NameValueCollection { ["quartz.scheduler.instanceName"] = "gw-mc-" + Guid.NewGuid().ToString("N") };
            var scheduler = await new Quartz.Impl.StdSchedulerFactory(props).GetScheduler();
            var service = new GoogleWorkspaceIntegrationService(Resolve<IGoogleConfigurationRepository>(), Ps, scheduler,
                Microsoft.Extensions.Logging.Abstractions.NullLogger<GoogleWorkspaceIntegrationService>.Instance);
            await service.StartAsync(CancellationToken.None);
            var jobs = await scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup());
            await service.StopAsync(CancellationToken.None);
            await scheduler.Shutdown();
            return jobs;
        }

        try
        {
            // With multi-company mode off, three jobs are scheduled; with it on, none are.
            Assert.Equal(3, (await JobsAfterStart("0")).Count);
            Assert.Empty(await JobsAfterStart("1"));
        }
        finally
        {
            // The parameter is deleted even if an assertion fails, so later tests run with the
            // mode off.
            Ps.DeleteParameter("MULTICOMPANYMODE");
        }
    }

    [Fact]
    public async Task DirectoryChannelsAreOpenedWithARotatedSecret()
    {
        Played.Route("GET /admin/directory/v1/users", new { users = Array.Empty<object>() });
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        Configure();
        await Until(() => Played.Requests("POST /admin/directory/v1/users/watch").Count >= 4);

        var watches = Played.Requests("POST /admin/directory/v1/users/watch").Take(4).ToList();
        // The four channels are opened in order for the add, update, delete and undelete events.
        Assert.Equal(["add", "update", "delete", "undelete"], watches.Select(w => PlayedGoogle.Query(w.Request)["event"]!.ToString()));
        Assert.All(watches, w => Assert.Equal("C01", PlayedGoogle.Query(w.Request)["customer"]!.ToString()));
        var channels = watches.Select(w => JsonNode.Parse(w.Body)!).ToList();
        Assert.All(channels, c =>
        {
            Assert.Equal("https://pbx.played.test:5001/goowork/directory", c["address"]!.ToString());
            Assert.Equal("web_hook", c["type"]!.ToString());
            // 14520 seconds is the four-hour repeat interval (14400 seconds) plus 120 seconds.
            Assert.Equal("14520", c["params"]!["ttl"]!.ToString());
        });
        // All four channels share one 128-character token.
        Assert.Single(channels.Select(c => c["token"]!.ToString()).Distinct());
        Assert.Equal(128, channels[0]["token"]!.ToString().Length);

        // A renewal rotates the secret: the new one is valid, the previous one only until the
        // overlap ends.
        await Task.Delay(1000);
        // Forgetting the secrets means this first renewal has no old secret to keep, so it
        // completes without an overlap.
        ResetDirectorySecrets();
        Played.Clear();
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        var manager = Resolve<IGoogleSubscriptionManager>();
        await manager.UpdateSubscriptionsAsync(TimeSpan.FromMinutes(60), CancellationToken.None);
        var first = JsonNode.Parse(Played.Requests("POST /admin/directory/v1/users/watch")[0].Body)!["token"]!.ToString();
        Assert.True(NotificationSecretDirectory.IsValidToken(Ps, first));
        Played.Clear();
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        using var overlap = new CancellationTokenSource();
        // The second renewal is not awaited: it issues its channels and then waits out the overlap
        // until the token is cancelled.
        var renewal = manager.UpdateSubscriptionsAsync(TimeSpan.FromMinutes(60), overlap.Token);
        await Until(() => Played.Requests("POST /admin/directory/v1/users/watch").Count == 4);
        var second = JsonNode.Parse(Played.Requests("POST /admin/directory/v1/users/watch")[0].Body)!["token"]!.ToString();
        Assert.NotEqual(first, second);
        Assert.True(NotificationSecretDirectory.IsValidToken(Ps, second));
        // During the overlap, both the new token and the previous one are valid.
        Assert.True(NotificationSecretDirectory.IsValidToken(Ps, first));
        overlap.Cancel();
        // Cancelling ends the overlap: the renewal throws, the previous token becomes invalid, and
        // the new one stays valid.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => renewal);
        Assert.False(NotificationSecretDirectory.IsValidToken(Ps, first));
        Assert.True(NotificationSecretDirectory.IsValidToken(Ps, second));
    }

    [Fact]
    public async Task UserSyncUpdatesAndCreatesExtensionsWithDepartmentsAndSkipsContactsUnlicensed()
    {
        using var tenant = Ps.GetTenant();
        // Ann exists only by email, so the sync must match her directory user by primaryEmail and
        // fill in the rest.
        var ann = tenant.CreateExtension(tenant.GetNextAvailableDN("23"));
        ann.EmailAddress = "ann@played.test";
        ann.FirstName = "Old";
        ann.Save();
        _objects.Add(ann);
        Played.Route("GET /admin/directory/v1/users", new
        {
            users = new[]
            {
                User("gw-u1", "ann@played.test", "Ann", "Lee", "Sales", "+1 555 0101"),
                User("gw-u2", "bob.new@played.test", "Bob", "Ek", "Sales"),
                User("gw-u3", "cy@played.test", "Cy", "Off", suspended: true)
            }
        });
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        var photo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0xFB, 0xFF, 0x01 };
        // Only gw-u1 has a thumbnail URL, so only Ann's photo is fetched.
        Played.Route("GET /admin/directory/v1/users/gw-u1", new { id = "gw-u1", primaryEmail = "ann@played.test", thumbnailPhotoUrl = "https://photos.played.test/ann" });
        Played.Route("GET /admin/directory/v1/users/gw-u2", new { id = "gw-u2", primaryEmail = "bob.new@played.test" });
        Played.Route("GET /admin/directory/v1/users/gw-u1/photos/thumbnail", (_, _) =>
        {
            var answer = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new
                {
                    mimeType = "image/png",
                    etag = "\"ph-01\"",
                    // web-safe Base64 with '*' padding, as the directory sends it
                    photoData = Convert.ToBase64String(photo).Replace('+', '-').Replace('/', '_').Replace('=', '*')
                }), System.Text.Encoding.UTF8, "application/json")
            };
            // The etag is sent both as a header and in the body.
            answer.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"ph-01\"");
            return answer;
        });
        Configure(c =>
        {
            c.IsSyncDepartments = true;
            c.IsSyncPersonalContacts = true;
            c.IsSyncPhoto = true;
        });

        // Bob's extension and an empty error in GW_SYNC_STATUS together show the sync has
        // finished.
        await Until(() => Ps.GetExtensions().Any(e => e.EmailAddress == "bob.new@played.test") && Ps.GetParameterValue("GW_SYNC_STATUS") == """{"ExceptionMsg":""}""");
        var bob = Ps.GetExtensions().Single(e => e.EmailAddress == "bob.new@played.test");
        _objects.Add(bob);
        ann = (Extension)Ps.GetDNByNumber(ann.Number);
        Assert.Equal(("Ann", "Lee"), (ann.FirstName, ann.LastName));
        Assert.Equal("gw-u1", ann.GetPropertyValue("GW_CLIENT_ID"));
        Assert.Equal("1", ann.GetPropertyValue("GW_USER"));
        // The directory's work phone is stored as the extension's mobile number.
        Assert.Equal("+1 555 0101", ann.GetMobileNumber());
        Assert.Equal("Sales", ann.GetPropertyValue("GW_DEPARTMENT"));
        Assert.Contains(ann.GroupMembership, m => m.Group.Name == "Sales");
        Assert.Equal(("Bob", "Ek", "gw-u2"), (bob.FirstName, bob.LastName, bob.GetPropertyValue("GW_CLIENT_ID")));
        // The photo is saved under its tag; a user without one keeps no image.
        Assert.Equal("ph01.png", ann.ContactImage);
        // The saved file holds the original bytes once the web-safe alphabet and '*' padding have
        // been undone.
        Assert.Equal(photo, File.ReadAllBytes(Path.Combine(PathUtils.GetUserImagesPath(), "ph01.png")));
        Assert.True(string.IsNullOrEmpty(bob.ContactImage));
        Assert.Contains(bob.GroupMembership, m => m.Group.Name == "Sales");
        // A suspended user gets no new extension; personal contacts wait for a licence.
        Assert.DoesNotContain(Ps.GetExtensions(), e => e.EmailAddress == "cy@played.test");
        Assert.Equal("""{"ExceptionMsg":""}""", Ps.GetParameterValue("GW_USER_SYNC_STATUS"));
        // Although personal contacts are switched on, no request goes to the People API.
        Assert.Empty(Played.All.Where(r => r.Request.RequestUri!.Host == "people.googleapis.com"));
        // The group is created by the sync, so it is added last, after the extensions that are its
        // members.
        _objects.Add(Ps.GetGroupByName("Sales"));
    }
}
