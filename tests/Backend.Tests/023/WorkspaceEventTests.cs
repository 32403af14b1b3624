/*
 * Covers the event paths of the Workspace integration. It checks that calendar events become
 * scheduled profile triggers with one watch channel per user, and that directory notifications are
 * accepted only with the issued channel token. It also checks that a calendar request for one user
 * is read as that user, covers reCAPTCHA key lookup or creation and scoring, and checks that one
 * changed extension is resynced. The constructor waits out work from the previous test, clears
 * recorded requests, sets the service account key, resets the directory secrets and routes the
 * watch and stop endpoints. Each test then routes its responses on Played, saves a fresh
 * configuration with Configure so that the hosted services from WorkspaceJobs react, and polls
 * with Until.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Google;
using Integration.Google.Configuration;
using Integration.Google.Workspace;
using Integration.Google.Workspace.CalendarEvents;
using Integration.Google.Workspace.DirectorySync;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part023.WorkspaceJobs;

namespace Backend.Tests.Part023;

/// <summary>Calendar presence, directory notifications, calendar requests between programs, reCAPTCHA.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public sealed class WorkspaceEventTests : IClassFixture<WorkspaceJobs>, IDisposable
{
    /// <summary>
    /// Holds every extension a test creates, whether through Linked or directly, so that Dispose
    /// deletes them after the test.
    /// </summary>
    private readonly List<OMObject> _objects = [];

    public WorkspaceEventTests()
    {
        // What the last test's settings set off ends first.
        Thread.Sleep(1000);
        // Drops the requests recorded so far, so that counts and indexes such as [0] and [^1]
        // refer only to this test.
        Played.Clear();
        Prepare();
        Ps.SetParameter(ParameterDefinitions.ExtNoLength, 5);
        // Token requests depend on this key, and AGoogleCalendarRequestRecordReachesTheConsumer
        // inspects those requests.
        Resolve<IGoogleCredentialsManager>().SetKey(PlayedGoogle.ServiceAccountKey());
        ResetDirectorySecrets();
        // The watch routes answer with the posted channel itself, and the stop route answers 204
        // No Content; tests read what was sent from Played.Requests.
        Played.Route("POST /admin/directory/v1/users/watch", (_, body) => JsonNode.Parse(body));
        Played.Route("POST /calendar/v3/channels/stop", (_, _) => new HttpResponseMessage(System.Net.HttpStatusCode.NoContent));
        Played.Route("POST /calendar/v3/calendars/primary/events/watch", (_, body) => JsonNode.Parse(body));
    }

    public void Dispose()
    {
        // Stops the calendar channels and removes the per-user jobs, so triggers from this test
        // cannot fire during the next one.
        Resolve<IGoogleCalendarSyncService>().ClearAll();
        foreach (var o in _objects)
            o.Delete();
    }

    /// <summary>
    /// Project "project-1" and customer "C01" match the routed paths, such as
    /// /v1/projects/project-1, and the customer checks made elsewhere; change runs after the
    /// defaults, so it can override them before the save starts the jobs.
    /// </summary>
    private static void Configure(Action<GoogleConfiguration> change = null)
    {
        var config = new GoogleConfiguration { ProjectId = "project-1", CustomerId = "C01" };
        config.UserSyncConfiguration.IsEnabled = true;
        // Each test's settings differ from the last ones (an unchanged value raises no change).
        config.UserSyncConfiguration.SelectedUsers.Add("excluded-" + Guid.NewGuid().ToString("N"));
        change?.Invoke(config);
        Resolve<IGoogleConfigurationRepository>().SaveConfiguration(config);
    }

    /// <summary>A linked extension (GW_CLIENT_ID) and the directory listing that keeps it linked.</summary>
    private Extension Linked(params (string Id, string Email)[] users)
    {
        // Only the first extension is returned; tests find the others through Ps by their
        // GW_CLIENT_ID.
        Extension first = null;
        using var tenant = Ps.GetTenant();
        foreach (var (id, email) in users)
        {
            var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("23"));
            ext.EmailAddress = email;
            // GW_CLIENT_ID holds the directory id and GW_USER set to "1" marks the extension as a
            // directory user, matching what the user sync writes in WorkspaceTests.
            ext.SetProperty("GW_CLIENT_ID", id);
            ext.SetProperty("GW_USER", "1");
            ext.Save();
            _objects.Add(ext);
            first ??= ext;
        }
        // The listing is built from the same id and email pairs, so the directory answers with
        // exactly the users whose properties were just saved.
        Played.Route("GET /admin/directory/v1/users", new
        {
            users = users.Select(u => new { id = u.Id, primaryEmail = u.Email, name = new { givenName = "G", familyName = "F" } }).ToArray()
        });
        return first;
    }

    /// <summary>
    /// Formats with seconds and a numeric offset, so a UtcNow value ends in +00:00 and carries no
    /// fraction of a second; triggers are therefore compared in Unix seconds.
    /// </summary>
    private static object When(DateTimeOffset t) => new { dateTime = t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };

    /// <summary>
    /// Reads the extension again by number, so assertions see what the services saved rather than
    /// the copy the test holds.
    /// </summary>
    private static Extension Reload(Extension e) => (Extension)Ps.GetDNByNumber(e.Number);

    [Fact]
    public async Task CalendarSyncMakesTriggersAndAChannelPerUserAndClearRemovesThem()
    {
        Linked(("gw-c1", "cal@played.test"));
        var now = DateTimeOffset.UtcNow;
        // tomorrow in the calendar's zone, whose midnight is always ahead and within the day synced
        var day = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin")).Date.AddDays(1);
        // Three events come back, but two triggers are expected: the out-of-office event yields
        // "Away", the all-day default event yields "Out of office", and the working-location event
        // yields none.
        Played.Route("GET /calendar/v3/calendars/primary/events", new
        {
            timeZone = "Europe/Berlin",
            items = new object[]
            {
                new { eventType = "outOfOffice", start = When(now.AddHours(1)), end = When(now.AddHours(2)) },
                new { eventType = "default", start = new { date = day.ToString("yyyy-MM-dd") }, end = new { date = day.AddDays(1).ToString("yyyy-MM-dd") } },
                new { eventType = "workingLocation", start = When(now.AddHours(3)), end = When(now.AddHours(4)) }
            }
        });
        var scheduler = Resolve<IScheduler>();
        // Per-user calendar jobs are keyed by the directory user id within the
        // GoogleCalendarSyncService group.
        var jobKey = new JobKey("gw-c1", "GoogleCalendarSyncService");
        // The daily calendar job, set off by the change, syncs every user a day ahead (calendar presence on).
        Configure(c => c.UserSyncConfiguration.UseCalendarEventsAsPresence = true);
        // Both a channel and the two triggers must appear; the second wait after a pause checks
        // that the count is still two once any further run triggered by the change has settled.
        await Until(() => Played.Requests("POST /calendar/v3/calendars/primary/events/watch").Count >= 1 && scheduler.GetTriggersOfJob(jobKey).Result.Count == 2);
        await Task.Delay(1000);
        await Until(() => scheduler.GetTriggersOfJob(jobKey).Result.Count == 2);
        // The events are listed up to one day ahead, so timeMax is expected near now plus 24
        // hours, with a 30-second tolerance for the delay before the request.
        var windowEnd = now.AddDays(1);

        var list = PlayedGoogle.Query(Played.Requests("GET /calendar/v3/calendars/primary/events")[0].Request);
        // Expanding recurring events with singleEvents=true is what allows the Calendar API to
        // order results by startTime.
        Assert.Equal("true", list["singleEvents"]!.ToString());
        Assert.Equal("startTime", list["orderBy"]!.ToString());
        Assert.Equal(windowEnd.UtcDateTime, DateTime.Parse(list["timeMax"]!.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), TimeSpan.FromSeconds(30));
        // by profile: the all-day event's midnight comes before the next hour late in the evening
        var triggers = (await scheduler.GetTriggersOfJob(jobKey)).OrderBy(t => t.JobDataMap.GetString("profile")).ToList();
        Assert.Equal(2, triggers.Count);
        Assert.Equal("Away", triggers[0].JobDataMap.GetString("profile"));
        // The out-of-office trigger starts at that event's start, one hour from now, compared to
        // the second.
        Assert.Equal(now.AddHours(1).ToUnixTimeSeconds(), triggers[0].StartTimeUtc.ToUnixTimeSeconds());
        // The all-day event starts at midnight of the calendar's zone.
        Assert.Equal("Out of office", triggers[1].JobDataMap.GetString("profile"));
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        var midnight = DateTime.SpecifyKind(day, DateTimeKind.Unspecified);
        // The date is given Unspecified kind, so GetUtcOffset reads it as Berlin local time; at an
        // offset of +01:00 the expected start is 23:00 UTC of the previous day.
        Assert.Equal(new DateTimeOffset(midnight, berlin.GetUtcOffset(midnight)), triggers[1].StartTimeUtc);

        var channel = JsonNode.Parse(Played.Requests("POST /calendar/v3/calendars/primary/events/watch")[^1].Body)!;
        // The address is WEB_ROOT_EXT_SEC from Prepare, followed by goowork/calendar/ and the user
        // id.
        Assert.Equal("https://pbx.played.test:5001/goowork/calendar/gw-c1", channel["address"]!.ToString());
        var secret = Ps.GetParameterValue("GW_CALENDAR_NOTIFICATION_SECRET");
        Assert.Equal(128, secret.Length);
        // The token is the lowercase hex SHA-256 of the 128-character secret followed by the user
        // id, so it is 64 characters long and differs for each user.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret + "gw-c1"))), channel["token"]!.ToString());
        Assert.True(NotificationSecretCalendar.IsValidToken(Ps, "gw-c1", channel["token"]!.ToString()));
        // The ttl may be up to ten seconds below 86400 seconds, which is one day.
        Assert.InRange(int.Parse(channel["params"]!["ttl"]!.ToString()), 86390, 86400);

        await Task.Delay(500);
        Resolve<IGoogleCalendarSyncService>().ClearAll();
        // ClearAll is expected to stop as many channels as were opened, and the last stop must
        // name the last opened channel's id.
        await Until(() => Played.Requests("POST /calendar/v3/channels/stop").Count == Played.Requests("POST /calendar/v3/calendars/primary/events/watch").Count);
        Assert.Equal(channel["id"]!.ToString(), JsonNode.Parse(Played.Requests("POST /calendar/v3/channels/stop")[^1].Body)!["id"]!.ToString());
        // Once cleared, the user's job is gone as well as its triggers.
        Assert.False(await scheduler.CheckExists(jobKey));
    }

    [Fact]
    public async Task EventsOnALaterPageGetTriggersToo()
    {
        Linked(("gw-g1", "pages@played.test"));
        var now = DateTimeOffset.UtcNow;
        // A request without pageToken gets a page with nextPageToken "page-2" and one event; a
        // request with any pageToken gets the last page. Only following that token can yield the
        // second trigger.
        Played.Route("GET /calendar/v3/calendars/primary/events", (request, _) => PlayedGoogle.Query(request)["pageToken"] == null
            ? new { timeZone = "UTC", nextPageToken = "page-2", items = new object[] { new { eventType = "outOfOffice", start = When(now.AddHours(1)), end = When(now.AddHours(2)) } } }
            : (object)new { timeZone = "UTC", items = new object[] { new { eventType = "default", start = When(now.AddHours(3)), end = When(now.AddHours(4)) } } });
        var scheduler = Resolve<IScheduler>();
        Configure(c => c.UserSyncConfiguration.UseCalendarEventsAsPresence = true);
        // the second page's event too
        await Until(() => scheduler.GetTriggersOfJob(new JobKey("gw-g1", "GoogleCalendarSyncService")).Result.Count == 2);
    }

    [Fact]
    public async Task AnEventStartSetsTheProfileOverrideButLeavesCustomProfilesAlone()
    {
        var ext = Linked(("gw-p1", "p1@played.test"), ("gw-p2", "p2@played.test"));
        // The second user is given a custom profile and made current in it, so the event must not
        // override that profile.
        var custom = Ps.GetExtensions().Single(e => e.GetPropertyValue("GW_CLIENT_ID") == "gw-p2");
        custom.FwdProfiles = [.. custom.FwdProfiles, new FwdProfile { Name = "Custom 1" }];
        custom.CurrentProfile = custom.FwdProfiles.Single(p => p.Name == "Custom 1");
        custom.Save();
        var end = DateTimeOffset.UtcNow.AddHours(1);
        // The out-of-office event starts two seconds from now, so its trigger fires during the
        // test; it ends one hour later.
        Played.Route("GET /calendar/v3/calendars/primary/events", new
        {
            timeZone = "UTC",
            items = new[] { new { eventType = "outOfOffice", start = When(DateTimeOffset.UtcNow.AddSeconds(2)), end = When(end) } }
        });
        Configure(c => c.UserSyncConfiguration.UseCalendarEventsAsPresence = true);

        // The event sets an override rather than changing the current profile: the override is
        // "Away", it expires at the event's end, and CurrentProfile stays "Available".
        await Until(() => Reload(ext).CurrentProfileOverride?.Name == "Away");
        Assert.Equal(end.ToUnixTimeSeconds(), new DateTimeOffset(Reload(ext).OverrideExpiresAt, TimeSpan.Zero).ToUnixTimeSeconds());
        Assert.Equal("Available", Reload(ext).CurrentProfile.Name);
        // The pause gives the second user's trigger time to fire before checking that its custom
        // profile was left without an override.
        await Task.Delay(500);
        Assert.Null(Reload(custom).CurrentProfileOverride);
    }

    [Fact]
    public async Task ANotificationWithAWrongTokenIsDroppedAndADeleteDisablesTheExtension()
    {
        var ext = Linked(("gw-n1", "n1@played.test"));
        Configure();
        // The directory job opens four channels; the token is taken from the last one, once the
        // pause has let them all finish.
        await Until(() => Played.Requests("POST /admin/directory/v1/users/watch").Count >= 4);
        await Task.Delay(500);
        var token = JsonNode.Parse(Played.Requests("POST /admin/directory/v1/users/watch")[^1].Body)!["token"]!.ToString();
        var processor = Resolve<IGoogleNotificationProcessor>();

        // The token has the right length but is not the issued secret, so the delete notification
        // is dropped and the extension stays enabled.
        processor.Handle(new Notification { ChannelToken = new string('a', 128), ResourseState = "delete", Body = new NotificationBody { Id = "gw-n1", PrimaryEmail = "n1@played.test" } });
        await Task.Delay(500);
        Assert.True(Reload(ext).Enabled);

        // With the issued token, the same delete notification disables the linked extension.
        processor.Handle(new Notification { ChannelToken = token, ResourseState = "delete", Body = new NotificationBody { Id = "gw-n1", PrimaryEmail = "n1@played.test" } });
        await Until(() => !Reload(ext).Enabled);
    }

    [Fact]
    public async Task AGoogleCalendarRequestRecordReachesTheConsumer()
    {
        Linked(("gw-g1", "g1@played.test"));
        Played.Route("GET /calendar/v3/calendars/primary/events", new { timeZone = "UTC", items = Array.Empty<object>() });
        Configure();
        // Sends a sync request for one user, which the consumer started by WorkspaceJobs picks up;
        // the one events request shows it was handled.
        Resolve<IGoogleCalendarSyncRequestProducer>().Sync("gw-g1");
        await Until(() => Played.Requests("GET /calendar/v3/calendars/primary/events").Count == 1);
        // The calendar is read as that user: the token request names the user as subject.
        var assertions = Played.All.Where(r => r.Request.RequestUri!.ToString() == PlayedGoogle.TokenUri).Select(r => r.Body).ToList();
        // Jwt decodes each token request's assertion payload so the subject claim can be matched
        // as JSON text.
        Assert.Contains(assertions, a => Jwt(a).Contains("\"sub\":\"gw-g1\""));
    }

    private static string Jwt(string form)
    {
        // Takes the form field that starts with "assertion=" and drops those 10 characters before
        // unescaping the value.
        var assertion = Uri.UnescapeDataString(form.Split('&').First(p => p.StartsWith("assertion=")).Substring(10));
        // The middle segment of the JWT is the payload; it is turned from base64url into the
        // standard alphabet.
        var payload = assertion.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 22-character payload gets (4 - 2) % 4 = 2 '=' characters,
        // and a 24-character one gets (4 - 0) % 4 = 0.
        return Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
    }

    [Fact]
    public async Task RecaptchaKeyIsFoundOrMadeAndALowScoreIsRefused()
    {
        // The key created must allow this host, and the assessment's hostname is set to it as
        // well.
        Ps.SetParameter(ParameterDefinitions.PbxPublicIp, "pbx.played.test");
        // With a risk score setting of 50, this test expects a score of 0.3 to be refused and a
        // score of 0.9 to be accepted.
        Ps.SetParameter(ParameterDefinitions.CaptchaRiskScore, 50);
        Configure();
        // The only existing key allows another domain, so the first enable finds no match and
        // creates a key.
        var keys = new List<object> { new { name = "projects/project-1/keys/other", webSettings = new { allowedDomains = new[] { "elsewhere.test" }, integrationType = "SCORE" } } };
        // The lambda captures the list, so keys added later appear in later listings.
        Played.Route("GET /v1/projects/project-1/keys", (_, _) => new { keys });
        // Creation answers with the posted key plus a name; the site key stored is the last path
        // segment, "made-key".
        Played.Route("POST /v1/projects/project-1/keys", (_, body) =>
        {
            var key = JsonNode.Parse(body)!;
            key["name"] = "projects/project-1/keys/made-key";
            return key;
        });
        var recaptcha = Resolve<IRecaptchaService>();
        var repository = Resolve<IGoogleConfigurationRepository>();

        await recaptcha.EnableRecaptchaAsync();
        Assert.Equal("made-key", repository.Configuration.RecaptchaConfiguration.SiteKey);
        var made = JsonNode.Parse(Assert.Single(Played.Requests("POST /v1/projects/project-1/keys")).Body)!;
        Assert.Equal("pbx.played.test", made["webSettings"]!["allowedDomains"]![0]!.ToString());
        Assert.Equal("SCORE", made["webSettings"]!["integrationType"]!.ToString());

        // Now a key for this host exists, so enabling again picks "found-key" and does not post a
        // second creation.
        keys.Add(new { name = "projects/project-1/keys/found-key", webSettings = new { allowedDomains = new[] { "pbx.played.test" }, integrationType = "SCORE" } });
        await recaptcha.EnableRecaptchaAsync();
        Assert.Equal("found-key", repository.Configuration.RecaptchaConfiguration.SiteKey);
        Assert.Single(Played.Requests("POST /v1/projects/project-1/keys"));

        double score = 0.3;
        Played.Route("POST /v1/projects/project-1/assessments", (_, _) => new
        {
            tokenProperties = new { valid = true, action = "login", hostname = "pbx.played.test" },
            riskAnalysis = new { score, reasons = new[] { "AUTOMATION" } }
        });
        Assert.Equal(CaptchaStatus.Invalid, await recaptcha.ValidateAsync("t1", "login", CancellationToken.None));
        var assessment = JsonNode.Parse(Played.Requests("POST /v1/projects/project-1/assessments")[0].Body)!;
        // The assessment sends the client token, the stored site key and the expected action.
        Assert.Equal(("t1", "found-key", "login"), (assessment["event"]!["token"]!.ToString(), assessment["event"]!["siteKey"]!.ToString(), assessment["event"]!["expectedAction"]!.ToString()));
        score = 0.9;
        Assert.Equal(CaptchaStatus.Valid, await recaptcha.ValidateAsync("t2", "login", CancellationToken.None));
        // A high score with a different action, "signup" instead of "login", is still refused.
        Assert.Equal(CaptchaStatus.Invalid, await recaptcha.ValidateAsync("t3", "signup", CancellationToken.None));
        Played.Route("POST /v1/projects/project-1/assessments", (_, _) => new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError));
        // A server error from the assessment becomes CheckError rather than Invalid.
        Assert.Equal(CaptchaStatus.CheckError, await recaptcha.ValidateAsync("t4", "login", CancellationToken.None));

        recaptcha.DisableRecaptcha();
        Assert.False(repository.Configuration.RecaptchaConfiguration.IsEnabled);
        // Once reCAPTCHA is disabled, any token is accepted without an assessment.
        Assert.Equal(CaptchaStatus.Valid, await recaptcha.ValidateAsync("t5", "login", CancellationToken.None));
    }

    [Fact]
    public async Task AChangedExtensionIsResyncedAlone()
    {
        // With an empty directory, the first sync has no users to link.
        Played.Route("GET /admin/directory/v1/users", new { users = Array.Empty<object>() });
        Ps.DeleteParameter("GW_USER_SYNC_STATUS");
        Configure();
        // Waiting for the status means the full sync has finished before the extension appears, so
        // only the later change can link it.
        await Until(() => Ps.GetParameterValue("GW_USER_SYNC_STATUS") != null);
        // Routes the per-email lookup that the change triggers.
        Played.Route("GET /admin/directory/v1/users/w1@played.test", new { id = "gw-w1", primaryEmail = "w1@played.test", name = new { givenName = "Wen", familyName = "Li" } });
        using var tenant = Ps.GetTenant();
        var ext = tenant.CreateExtension(tenant.GetNextAvailableDN("23"));
        // The extension is saved without an email first; only the second save, which sets the
        // email, gives the sync an address to look up.
        ext.Save();
        _objects.Add(ext);
        ext.EmailAddress = "w1@played.test";
        ext.Save();

        // The lookup result is applied to this extension: its directory id and its first and last
        // names.
        await Until(() => Reload(ext).GetPropertyValue("GW_CLIENT_ID") == "gw-w1");
        Assert.Equal(("Wen", "Li"), (Reload(ext).FirstName, Reload(ext).LastName));
    }
}
