/*
 * Drives scheduled web meetings and conferences end to end. Clients send create, change, read and
 * delete requests, and the tests check the S_SCHEDULEDCONF records, database rows, event-log
 * entries and mails that result. Organizer gives a user the two properties the meeting handlers
 * ask for, and NewMeeting builds a half-hour meeting for the next day with one guest. Mail points
 * the mail settings at an SmtpInbox with fixed templates, and MailTo polls that inbox for a
 * calendar part that passes a test. Gateway and Remove create, log in and tear down a web-meeting
 * bridge line, and each test deletes its records in finally.
 */
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Scheduled web meetings (S_SCHEDULEDCONF records of the configuration stand-in) made, read,
/// changed and deleted by their organizer through the client library, and who may ask for them;
/// their mails with conference.ics read back from an SMTP listener on 127.0.0.1; scheduled
/// conferences; what a web-meeting gateway line logged in with the client library reports and reads.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class MeetingTests
{
    /// <summary>
    /// Logs in a user whose extension gets an email address on the test domain and a
    /// WM_FRIENDLYNAME property. Without either of these, meeting requests are refused, as the test
    /// on missing email and name shows.
    /// </summary>
    static Task<Client> Organizer() => Client.LogIn(e =>
    {
        e.EmailAddress = e.Number + "@test.local";
        e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number);
    });

    /// <summary>
    /// The start time is one day ahead in UTC, written as yyyy-MM-dd HH:mm:ss with the colons
    /// escaped in the format string. The single guest address is the one the mail tests wait for.
    /// </summary>
    static WebMeetingState NewMeeting(string name) => new()
    {
        Name = name,
        Description = "about " + name,
        StartAtUTC = System.DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd HH\\:mm\\:ss"),
        Duration = 30,
        Participants = new WebMeetingParticipants { Items = { new WebMeetingParticipant { Name = "Guest", Email = "guest@test.local" } } },
    };

    [Fact]
    public async Task MeetingIsCreatedListedChangedAndDeleted()
    {
        await using var a = await Organizer();
        // Creating a meeting answers with the stored meeting, including its new Id, the caller's
        // role and a generated pin.
        var made = await a.Request<WebMeetingState>(NewMeeting("plan"));
        Assert.NotNull(made.Id);
        try
        {
            Assert.Equal(WebMeetingRole.Organizer, made.UserRole);
            Assert.Equal(a.Number, made.Organizer.ExtensionNumber);
            Assert.False(string.IsNullOrEmpty(made.Pin));

            var listed = await a.Request<WebMeetings>(new RequestGetWebMeetings());
            Assert.Equal("plan", Assert.Single(listed.Items, m => m.Id == made.Id).Name);

            // A change carries only the Id and the fields that change, here the name. The stored
            // name is then read back through a fresh list.
            var changed = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Name = "plan 2" });
            Assert.True(changed.Success, changed.Message);
            Assert.Equal("plan 2", (await a.Request<WebMeetings>(new RequestGetWebMeetings())).Items.Single(m => m.Id == made.Id).Name);
            // the pin stays what it was made with
            var pin = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Pin = made.Pin + "9" });
            Assert.Equal(ErrorCodes.WebMeetingPinIsReadonly, pin.ErrorType);

            // The same request type with ActionType.Deleted removes the meeting.
            var deleted = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Action = ActionType.Deleted });
            Assert.True(deleted.Success, deleted.Message);
            Assert.DoesNotContain((await a.Request<WebMeetings>(new RequestGetWebMeetings())).Items, m => m.Id == made.Id);
            // Cleared so the finally block does not try to delete a record the server has already
            // removed.
            made.Id = null;
        }
        finally
        {
            // Deletes the record directly only if the test stopped before the server deleted it.
            if (made.Id is int id) PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)?.Delete();
        }
    }

    [Fact]
    public async Task QuickMeetingIsNotDeleted()
    {
        await using var a = await Organizer();
        var made = await a.Request<WebMeetingState>(NewMeeting("quick"));
        // Opens the stored record behind the new meeting so its JSON can be edited in place. If
        // the created meeting has no Id, the .Value call throws.
        using var stat = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Id!.Value);
        try
        {
            // a quick meeting (one started at once) is one whose stored meeting says so
            var obj = Newtonsoft.Json.Linq.JObject.Parse(stat["pv_meeting_objects"]);
            // Finds the quickmeeting value wherever it sits in the stored JSON, sets it to 1,
            // writes the JSON back without indentation and saves the record with update().
            obj.SelectToken("$..quickmeeting")!.Replace(1);
            stat["pv_meeting_objects"] = obj.ToString(Newtonsoft.Json.Formatting.None);
            stat.update();

            var refused = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Action = ActionType.Deleted });
            Assert.Equal(ErrorCodes.WebMeetingCannotDeleteQM, refused.ErrorType);
            // The record must still exist after the refused delete.
            Assert.NotNull(PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Id.Value));
        }
        finally
        {
            stat.Delete();
        }
    }

    [Fact]
    public async Task MeetingsNeedAnEmailAndAFriendlyName()
    {
        // Two users each lack one of the pieces Organizer adds. Without the friendly name, both
        // listing and creating answer WebMeetingNoAccess; without the email, listing answers
        // WebMeetingNoEmail.
        await using var noName = await Client.LogIn(e => e.EmailAddress = e.Number + "@test.local");
        Assert.Equal(ErrorCodes.WebMeetingNoAccess, (await noName.Request<ResponseAcknowledge>(new RequestGetWebMeetings())).ErrorType);
        Assert.Equal(ErrorCodes.WebMeetingNoAccess, (await noName.Request<ResponseAcknowledge>(NewMeeting("no"))).ErrorType);

        await using var noMail = await Client.LogIn(e => e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number));
        Assert.Equal(ErrorCodes.WebMeetingNoEmail, (await noMail.Request<ResponseAcknowledge>(new RequestGetWebMeetings())).ErrorType);
    }

    /// <summary>The SMTP server of the settings pointed at a listener here, and the meeting mail templates.</summary>
    static IDisposable Mail(Part025.SmtpInbox inbox) => Fixtures.Parameters(
        ("MAIL_SERVER_TYPE", "Custom"), ("MLSRVADDR", "127.0.0.1"), ("MLSRVPORT", inbox.Port.ToString()), ("MLSRVTLS", "0"),
        ("MLFROMADDR", "pbx@test.local"),
        ("MAILTEMPLATE_WEBMEETING_CUSTOM", "<mail><subject>Invitation: %%MEETINGTITLE%%</subject><body>Join %%JOINURL%%</body></mail>"),
        ("MAILTEMPLATE_WEBMEETINGCANCELLED_CUSTOM", "<mail><subject>Cancelled: %%MEETINGTITLE%%</subject><body>Cancelled</body></mail>"),
        ("MAILTEMPLATE_CONFERENCE_CUSTOM", "<mail><subject>Conference: %%CONFERENCENAME%%</subject><body>PIN %%CONFERENCEID%%</body></mail>"),
        ("MAILTEMPLATE_CONFERENCECANCELLED_CUSTOM", "<mail><subject>Conference cancelled</subject><body>Cancelled</body></mail>"));

    /// <summary>The subject and the conference.ics part of the first mail to the address that passes the test, once it came.</summary>
    static async Task<(string Subject, string Calendar)> MailTo(Part025.SmtpInbox inbox, string to, Func<string, bool> test)
    {
        // Up to 200 passes 100 ms apart, about 20 seconds in all, before giving up with a
        // TimeoutException that reports how many mails arrived.
        for (var i = 0; i < 200; i++)
        {
            // Every mail to the address is checked on each pass. A mail that fails the test, such
            // as an earlier invitation when a cancellation is wanted, is skipped in favour of a
            // later one.
            foreach (var (rcpt, data) in inbox.Messages.Where(m => m.To == to))
            {
                // The raw text is turned back into bytes with Latin-1, which maps each character
                // up to 255 to one byte, before MimeKit parses it.
                var mail = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.Latin1.GetBytes(data)));
                // A mail without a conference.ics part leaves the stream empty, so the test
                // function sees an empty calendar string.
                var ics = mail.BodyParts.OfType<MimeKit.MimePart>().FirstOrDefault(p => p.FileName == "conference.ics");
                using var text = new MemoryStream();
                ics?.Content.DecodeTo(text);
                var calendar = System.Text.Encoding.UTF8.GetString(text.ToArray());
                if (test(calendar)) return (mail.Subject, calendar);
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("no such mail to " + to + ": " + inbox.Messages.Length + " mails");
    }

    [Fact]
    public async Task InvitationsAndCancellationsAreMailedWithTheCalendar()
    {
        using var inbox = new Part025.SmtpInbox();
        using var mail = Mail(inbox);
        await using var a = await Organizer();
        var request = NewMeeting("mailed");
        // The test sets this calendar type and then expects the server to mail the invitations
        // itself, with conference.ics attached.
        request.CalendarType = CalendarServiceType.Sollavex;
        var made = await a.Request<WebMeetingState>(request);
        try
        {
            // The guest and the organizer each get an invitation with METHOD:REQUEST. The subject
            // comes from the custom template with the meeting name filled in.
            var invite = await MailTo(inbox, "guest@test.local", c => c.Contains("METHOD:REQUEST"));
            Assert.Equal("Invitation: mailed", invite.Subject);
            Assert.Contains("SUMMARY:Tellora Web Meeting: mailed", invite.Calendar);
            Assert.Contains("METHOD:REQUEST", (await MailTo(inbox, a.Number + "@test.local", c => c.Contains("METHOD:REQUEST"))).Calendar);

            // a participant added later is invited alone
            var added = await a.Request<ResponseAcknowledge>(new WebMeetingState
            {
                Id = made.Id, CalendarType = CalendarServiceType.Sollavex,
                Participants = new WebMeetingParticipants { Items = { new WebMeetingParticipant { Action = ActionType.Inserted, Name = "Late", Email = "late@test.local" } } },
            });
            Assert.True(added.Success, added.Message);
            // In iCalendar, SEQUENCE counts revisions, so SEQUENCE:1 marks this invitation as one
            // revision after the first.
            Assert.Contains("SEQUENCE:1", (await MailTo(inbox, "late@test.local", c => c.Contains("METHOD:REQUEST"))).Calendar);

            var deleted = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Action = ActionType.Deleted });
            Assert.True(deleted.Success, deleted.Message);
            // Cleared at once so the finally block skips a record the server has already removed.
            made.Id = null;
            // The cancellation uses the cancelled template's subject and has STATUS:CANCELLED in
            // its calendar. The guest must receive a METHOD:CANCEL mail as well.
            var cancel = await MailTo(inbox, "late@test.local", c => c.Contains("METHOD:CANCEL"));
            Assert.Equal("Cancelled: mailed", cancel.Subject);
            Assert.Contains("STATUS:CANCELLED", cancel.Calendar);
            await MailTo(inbox, "guest@test.local", c => c.Contains("METHOD:CANCEL"));
        }
        finally
        {
            if (made.Id is int id) PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)?.Delete();
        }
    }

    [Fact]
    public async Task ScheduledConferenceIsMadeFromItsTemplateReadAndDeleted()
    {
        using var inbox = new Part025.SmtpInbox();
        using var mail = Mail(inbox);
        await using var a = await Organizer();
        // The server fills a template with a six-digit PIN and the asking user as moderator. The
        // test names it, adds an outside address, and sends the same object back to create the
        // schedule.
        var schedule = await a.Request<RequestUpsertScheduledConference>(new RequestCreateConferenceScheduleTemplate());
        Assert.Matches("^[0-9]{6}$", schedule.ConferencePIN);
        Assert.Equal(a.Number, schedule.Moderators);
        schedule.Name = "weekly";
        schedule.Emails = "outside@test.local";
        string link = null;
        try
        {
            var made = await a.Request<ResponseAcknowledge>(schedule);
            Assert.True(made.Success, made.Message);
            // Looks the schedule up by its PIN; an ID of 0 would mean that no record was found.
            using var stat = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", schedule.ConferencePIN);
            Assert.NotEqual(0, stat.ID);
            link = stat["pv_audio_link"];
            // The audio link's S_WEBSITELINK record dials the DIALCODECONFGATEWAY code followed by
            // the PIN.
            Assert.Equal(PhoneSystem.Root.GetParameterValue("DIALCODECONFGATEWAY") + schedule.ConferencePIN,
                PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", link)["pv_dn"]);
            // the same PIN is not scheduled twice
            Assert.Equal(ErrorCodes.ConferenceWithPinAlreadyExists, (await a.Request<ResponseAcknowledge>(schedule)).ErrorType);

            var invite = await MailTo(inbox, "outside@test.local", c => c.Contains("METHOD:REQUEST"));
            Assert.Equal("Conference: weekly", invite.Subject);

            // Polled until the answer is the schedule itself, a RequestUpsertScheduledConference,
            // rather than some other response.
            var read = await Fixtures.Until(() => a.Channel.RequestAsync(new RequestGetConferenceSchedule { Id = stat.ID, PinCode = schedule.ConferencePIN }),
                r => r is RequestUpsertScheduledConference);
            var got = Assert.IsType<RequestUpsertScheduledConference>(read);
            Assert.Equal(("weekly", stat.ID, "outside@test.local"), (got.Name, got.Id, got.Emails));

            // only a moderator reads or changes it
            await using var b = await Organizer();
            Assert.Equal(ErrorCodes.ConferenceAccessDenied,
                (await b.Request<ResponseAcknowledge>(new RequestGetConferenceSchedule { Id = stat.ID, PinCode = schedule.ConferencePIN })).ErrorType);

            // DeleteSchedule together with the Id and PIN removes the record, and a METHOD:CANCEL
            // mail then reaches the outside address.
            var deleted = await a.Request<ResponseAcknowledge>(new RequestUpsertScheduledConference { Id = stat.ID, ConferencePIN = schedule.ConferencePIN, DeleteSchedule = true });
            Assert.True(deleted.Success, deleted.Message);
            Assert.Null(PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", stat.ID));
            await MailTo(inbox, "outside@test.local", c => c.Contains("METHOD:CANCEL"));
        }
        finally
        {
            // Looks the schedule up by PIN and deletes it only if it still exists, which happens
            // when the test stopped before the server deleted it.
            using var left = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", schedule.ConferencePIN);
            if (left.ID != 0) left.Delete();
            // the audio link record would be read by 067's CORS settings
            if (link != null && PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", link) is { ID: not 0 } l) l.Delete();
        }
    }

    [Fact]
    public async Task ConferenceOfAnOutboundScheduleIsReportedAsOutboundAudio()
    {
        await using var a = await Client.LogIn();
        // Waits until the client is connected, so it is there when the Conferences notification
        // for the new conference arrives.
        await a.Connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // A random six-digit PIN keys both the schedule record and the conference-state record.
        var pin = Random.Shared.Next(100000, 999999).ToString();
        using var schedule = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", pin);
        schedule["pin"] = pin;
        // The schedule is stored with pv_meeting_type 1. The conference linked to it through
        // sheduleid is expected to be reported as OutboundAudio.
        schedule["pv_meeting_type"] = "1";
        schedule.update();
        using var conf = PhoneSystem.Root.CreateStatistics("S_CONFERENCESTATE", pin);
        conf["moderators"] = a.Number;
        conf["sheduleid"] = schedule.ID.ToString();
        conf.update();
        // the server takes a conference in from its first change
        conf["name"] = "outbound";
        // The first update created the record; this second update is the change that the server
        // takes the conference in from.
        conf.update();
        try
        {
            // Waits for a Conferences notification that lists this conference, then takes its
            // entry.
            var state = (await a.WaitFor<Conferences>(m => m.Items.Any(c => c.Id == conf.ID))).Items.Single(c => c.Id == conf.ID);
            Assert.Equal(MeetingType.OutboundAudio, state.Type);
        }
        finally
        {
            conf.Delete();
            schedule.Delete();
        }
    }

    /// <summary>A web-meeting gateway logged in with the client library as a line of its own (WEBRTC_ACTIVE_BRIDGE=1).</summary>
    static async Task<(IClientChannel Channel, ExternalLine Line)> Gateway()
    {
        var ps = PhoneSystem.Root;
        // The gateway is given the web-meeting bridge type and saved before the line that refers
        // to it is created.
        var gateway = ps.CreateGateway();
        gateway.Type = GatewayType.WebMeetingBridge;
        gateway.Save();
        var line = ps.GetTenant().CreateExternalLine(gateway, "8" + Random.Shared.Next(1000000, 9999999));
        // The random password stays on the line object so the login below can use it.
        line.AuthPassword = "pw" + Guid.NewGuid().ToString("N")[..8];
        line.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");
        line.Save();
        // the server takes the line in on its event thread
        for (var i = 0; i < 100; i++)
        {
            // Each attempt uses a new channel. After 100 failed attempts 100 ms apart, the method
            // throws InvalidOperationException.
            var channel = ClientChannelFactory.CreateChannel(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
            await channel.LoginAsync(line.Number, line.AuthPassword);
            if (channel.IsAuthenticated) return (channel, line);
            await Task.Delay(100);
        }
        throw new InvalidOperationException("the gateway line is not taken in");
    }

    /// <summary>
    /// Logs the line out and ignores any error, then deletes the line before its gateway. The
    /// gateway is read from the line first because it is still needed after the line is gone.
    /// </summary>
    static async Task Remove((IClientChannel Channel, ExternalLine Line) gw)
    {
        try { await gw.Channel.LogoutAsync(); } catch { }
        var gateway = gw.Line.Gateway;
        gw.Line.Delete();
        gateway.Delete();
    }

    [Fact]
    public async Task GatewayReportsSessionsAndReadsMeetingDetails()
    {
        await using var a = await Organizer();
        var made = await a.Request<WebMeetingState>(NewMeeting("reported"));
        var gw = await Gateway();
        var meetingId = Guid.NewGuid().ToString("N");
        try
        {
            // a session report: stored with the meeting's object, then its report replaced
            var put = await gw.Channel.RequestAsync(new RequestPutWebMeetingReports2
            {
                MeetingRowId = made.Id, MeetingId = meetingId, SessionId = "s1", MeetingTitle = "reported", OrganizerExtension = a.Number,
                MeetingBegin = System.DateTime.UtcNow, Duration = 125, Participants = 2, Report = "first",
            });
            // The report is stored in meetingsession. The 125-second duration becomes the interval
            // 00:02:05, and the stored meeting objects contain the title.
            Assert.True(((ResponseAcknowledge)put).Success);
            Assert.Equal(1L, await Fixtures.Scalar<long>("select count(*) from meetingsession where meetingid=$1 and duration='00:02:05' and pv_meeting_objects like '%reported%'", meetingId));
            // A second report for the same meeting and session leaves final as the stored report
            // text.
            await gw.Channel.RequestAsync(new RequestPutWebMeetingReports2 { MeetingRowId = made.Id, MeetingId = meetingId, SessionId = "s1", Report = "final" });
            Assert.Equal("final", await Fixtures.Scalar<string>("select report from meetingsession where meetingid=$1", meetingId));
            // A MeetingRowId of -1 matches no meeting, so the report is refused with
            // WebMeetingNotFound.
            Assert.Equal(ErrorCodes.WebMeetingNotFound, ((ResponseAcknowledge)await gw.Channel.RequestAsync(
                new RequestPutWebMeetingReports2 { MeetingRowId = -1, MeetingId = meetingId, SessionId = "s1" })).ErrorType);

            // the organizer's meetings that ran, as the core records them
            var begin = new System.DateTime(2026, 3, 2, 10, 0, 0);
            var rowId = Random.Shared.Next(1000000, 9999999);
            // Writes a finished meeting of the organizer into statistics and schedconf_details.
            // The random id of the details row is what must come back as StatisticsRowId.
            await Fixtures.Sql("insert into statistics (action, successful, sourceno, begintime, pv_meeting_objects) values ('SCHEDULEDCONF', true, $1, $2, '{}')", a.Number, begin);
            await Fixtures.Sql("insert into schedconf_details (id, queue, begintime, endtime, schedconf_detail, agents, reply_mode, reply_to_id, reminder_id, eng_type, statusname) values ($1, $2, $3, $4, $5, $6, 'mail', gen_random_uuid(), gen_random_uuid(), 'web', 'ok')",
                rowId, a.Number, begin, begin.AddHours(1), "{\"Organizer\":{\"Extension\":\"" + a.Number + "\"},\"MeetingParams\":{\"MeetingTitle\":\"ran\"}}", new[] { a.Number });
            // Asked through the gateway's channel. Exactly one detail is expected, with the
            // organizer as both its queue and its only agent.
            var details = Assert.IsType<ResponseMeetingDetails>(await gw.Channel.RequestAsync(new RequestGetMeetingDetails { OrganizerExtension = a.Number, RecCount = 10 }));
            var detail = Assert.Single(details.MeetingDetail);
            Assert.Equal((rowId, a.Number, a.Number, "ok"), (detail.StatisticsRowId, detail.Queue, Assert.Single(detail.Agents), detail.StatusName));
            Assert.NotNull(details.LastModified);
        }
        finally
        {
            await Fixtures.Sql("delete from meetingsession where meetingid=$1", meetingId);
            await Fixtures.Sql("delete from statistics where sourceno=$1", a.Number);
            await Fixtures.Sql("delete from schedconf_details where queue=$1", a.Number);
            PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Id!.Value)?.Delete();
            await Remove(gw);
        }
    }

    [Fact]
    public async Task GatewayErrorIsLoggedAsAnEvent()
    {
        var gw = await Gateway();
        // The ids of existing event-log entries are kept so the new entry can be told apart from
        // older ones with the same event id.
        var before = PhoneSystem.Root.GetAll<EventLogEntry>().Select(e => e.ID).ToHashSet();
        try
        {
            // Code 50014 is accepted and logged as an Error entry, which the test then deletes.
            // Code 1 is refused with InvalidValue.
            var logged = (ResponseAcknowledge)await gw.Channel.RequestAsync(new RequestWebMeetingError { ErrorCode = 50014 });
            Assert.True(logged.Success, logged.Message);
            var entry = Assert.Single(PhoneSystem.Root.GetAll<EventLogEntry>(), e => !before.Contains(e.ID) && e.EventId == 50014);
            Assert.Equal(PhoneSystem.LogEventEntryType.Error, entry.Type);
            entry.Delete();
            Assert.Equal(ErrorCodes.InvalidValue, ((ResponseAcknowledge)await gw.Channel.RequestAsync(new RequestWebMeetingError { ErrorCode = 1 })).ErrorType);
        }
        finally
        {
            await Remove(gw);
        }
        // only a gateway reports them
        await using var a = await Organizer();
        Assert.Equal(ErrorCodes.WebMeetingInvalidWmUser, (await a.Request<ResponseAcknowledge>(new RequestWebMeetingError { ErrorCode = 50014 })).ErrorType);
    }

    [Fact]
    public async Task PrivateRoomIsOpenedForAWaitingParticipant()
    {
        using var inbox = new Part025.SmtpInbox();
        using var mail = Mail(inbox);
        await using var a = await Organizer();
        var made = await a.Request<WebMeetingState>(NewMeeting("lobby"));
        var title = "room " + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // Opens a private room for a participant of the meeting. The server answers with an
            // open link and stores a new S_SCHEDULEDCONF record named by the title and targeted at
            // the organizer, whose stored objects hold the same link.
            var room = await a.Request<ResponseWebMeetingPrivateRoom>(new RequestWebMeetingPrivateRoom { MeetingRowId = made.Id, MeetingTitle = title, ParticipantName = "Guest" });
            Assert.False(string.IsNullOrEmpty(room.OpenLink));
            var stat = Assert.Single(PhoneSystem.Root.GetAllStatisticsRecords("S_SCHEDULEDCONF"), s => s["name"] == title);
            Assert.Equal(a.Number, stat["target"]);
            Assert.Equal(room.OpenLink, JObject.Parse(stat["pv_meeting_objects"]).SelectToken("$.openlink")!.ToString());
            // the organizer is invited into it
            Assert.Contains("SUMMARY:Tellora Web Meeting: " + title, (await MailTo(inbox, a.Number + "@test.local", c => c.Contains(title))).Calendar);

            // An unknown MeetingRowId of -1 is refused with WebMeetingNotFound.
            Assert.Equal(ErrorCodes.WebMeetingNotFound, (await a.Request<ResponseAcknowledge>(new RequestWebMeetingPrivateRoom { MeetingRowId = -1, MeetingTitle = title })).ErrorType);
        }
        finally
        {
            // Deletes the room record by its title and the meeting by its id.
            foreach (var s in PhoneSystem.Root.GetAllStatisticsRecords("S_SCHEDULEDCONF").Where(s => s["name"] == title || s.ID == made.Id))
                s.Delete();
        }
    }

    [Fact]
    public async Task WebMeetingIsScheduledAndReadAsAConferenceSchedule()
    {
        await using var a = await Organizer();
        var name = "combined " + Guid.NewGuid().ToString("N")[..8];
        // One request carries both a web meeting and conference fields. The stored record keeps
        // the internal participants and the external numbers in their own columns.
        var made = await a.Request<ResponseAcknowledge>(new RequestUpsertScheduledConference
        {
            webMeetingScheduleState = NewMeeting(name), InternalParticipants = a.Number, CallToExternalNumbers = "+4930123",
        });
        Assert.True(made.Success, made.Message);
        var stat = Assert.Single(PhoneSystem.Root.GetAllStatisticsRecords("S_SCHEDULEDCONF"), s => s["name"] == name);
        try
        {
            Assert.Equal((a.Number, "+4930123"), (stat["internalparticipants"], stat["pv_call_to_external_numbers"]));
            // Read back with the record's own id and stored pin, polled until the schedule comes
            // back, and its web meeting part must carry the name.
            var read = await Fixtures.Until(() => a.Channel.RequestAsync(new RequestGetConferenceSchedule { Id = stat.ID, PinCode = stat["pin"] }),
                r => r is RequestUpsertScheduledConference);
            Assert.Equal(name, Assert.IsType<RequestUpsertScheduledConference>(read).webMeetingScheduleState.Name);
        }
        finally
        {
            stat.Delete();
        }
    }
}
