/*
 * Drives the running bridge through its REST API, its guest router and its meeting table. The
 * tests check the bridge against the phone system's S_SCHEDULEDCONF rows it mirrors. The first
 * test follows one organizer's meetings from a quick meeting through a scheduled meeting, with
 * edits, participants, report and delete, then an ad hoc meeting. Ids it creates are tracked in
 * made, so the finally block can clean up whichever step failed. The second test feeds
 * MeetingRowsTable two full updates of one row directly, to check that a new meeting id and link
 * replace the old ones.
 */
using System.Net;
using System.Net.Http.Json;
using Backend.Tests.Part049;
using Backend.Tests.Part067;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using Xunit;
using DateTime = System.DateTime;

namespace Backend.Tests.Part008;

[Collection(ManagementConsoleCollection.Name)]
public class McuRouterMeetingTests
{
    [Fact]
    public async Task RestApi_SchedulesAMeetingInThePhoneSystem_AndReadsItBackInListAndDetail()
    {
        await McuRouterRun.App;
        // an organizer with a web-meeting room (friendly name, e-mail) whose quick meeting 049 mirrors to the bridge
        await using var organizer = await Client.LogIn(e =>
        {
            // The e-mail address and WM_FRIENDLYNAME are both needed for the organizer's room to
            // be mirrored to the bridge.
            e.EmailAddress = e.Number + "@test.local";
            e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number);
        });
        // An unsaved S_SCHEDULEDCONF row keyed *<number>, plus the organizer key that guests join
        // with; using disposes it at the end.
        using var stat = McuRouterRun.QuickMeeting(organizer.Number, out var key);
        // Holds the phone system's scheduled-conference id while one exists, so the finally block
        // can delete it on failure.
        int? made = null;
        try
        {
            // Stores the quick-meeting row in the phone system; the bridge picks it up on its own,
            // which the next line waits for.
            stat.update();
            // .Result blocks inside the lambda, because Until takes a synchronous condition.
            await McuRouterRun.Until(() => McuRouter.MeetingRowsTable.GetQuickMeetingByExtension(organizer.Number).Result != null);

            // a guest of the quick meeting is routed only within the licence's participant cap (none, refused licence)
            using (var guest = await McuRouterRun.Client(withKey: false))
            {
                guest.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
                var routed = await guest.GetStringAsync("router?reference=" + key + "&name=Guest");
                Assert.Contains("Maximum number of WebMeeting participants reached", routed);
            }

            // Client() adds the API key header, which every webmeeting/api/v1 call below needs.
            using var client = await McuRouterRun.Client();
            // The start is one day ahead in UTC, in ISO form with a trailing Z; one guest is
            // stored besides the organizer.
            var created = await client.PostAsJsonAsync("webmeeting/api/v1/scheduled", new
            {
                Extension = organizer.Number,
                DateTime = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Duration = 45,
                Subject = "Review " + organizer.Number,
                Participants = new[] { new { Name = "Guest One", Email = "guest1@test.local" } }
            });
            var body = await created.Content.ReadAsStringAsync();
            Assert.True(created.IsSuccessStatusCode, created.StatusCode + " " + body);
            // $..meetingid matches the property at any depth, so the test does not depend on where
            // the id sits in the response.
            var meetingId = (string)JObject.Parse(body).SelectToken("$..meetingid");
            Assert.False(string.IsNullOrEmpty(meetingId), body);
            // The numeric row id is the key of the S_SCHEDULEDCONF object, and is what the finally
            // block deletes by.
            made = (await McuRouter.MeetingRowsTable.GetByMeetingId(meetingId)).Id;
            // stored by the phone system
            Assert.NotNull(PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Value));

            // not started: no meeting is active
            var active = await client.GetAsync("webmeeting/api/v1/meetings/active");
            // With no active meeting the endpoint answers 404 with a "No Meetings" body, not an
            // empty list.
            Assert.Equal(HttpStatusCode.NotFound, active.StatusCode);
            Assert.Contains("No Meetings", await active.Content.ReadAsStringAsync());

            var list = await client.GetStringAsync("webmeeting/api/v1/meetings?extension=" + organizer.Number);
            Assert.Contains("Review " + organizer.Number, list);
            var detail = await client.GetStringAsync("webmeeting/api/v1/scheduled/" + meetingId);
            Assert.Contains("guest1@test.local", detail);

            // edited: the phone system takes the new subject, and the list shows it once mirrored back
            var edited = await client.PatchAsJsonAsync("webmeeting/api/v1/scheduled/" + meetingId, new { Subject = "Edited " + organizer.Number });
            Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
            // Polled, because the list reads the bridge's mirrored copy, which catches up with the
            // phone system only after a delay.
            await McuRouterRun.Until(() => client.GetStringAsync("webmeeting/api/v1/meetings?extension=" + organizer.Number).Result.Contains("Edited " + organizer.Number));

            // the cap counts the attendees of the request too: one stored and two more pass no cap of two
            var over = await client.PostAsJsonAsync("webmeeting/api/v1/participants/" + meetingId + "?maxParticipants=2", new[] { new { Name = "Guest Two", Email = "guest2@test.local" }, new { Name = "Guest Three", Email = "guest3@test.local" } });
            // The cap is given per request in the query string: 1 stored + 2 requested = 3, which
            // is over 2, so the call gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, over.StatusCode);

            // participants: one added (counted with the organizer), then removed by e-mail
            var added = await client.PostAsJsonAsync("webmeeting/api/v1/participants/" + meetingId, new[] { new { Name = "Guest Two", Email = "guest2@test.local" } });
            Assert.True(added.IsSuccessStatusCode, added.StatusCode + " " + await added.Content.ReadAsStringAsync());
            await McuRouterRun.Until(() => client.GetStringAsync("webmeeting/api/v1/scheduled/" + meetingId).Result.Contains("guest2@test.local"));
            var count = JObject.Parse(await client.GetStringAsync("webmeeting/api/v1/countparticipants/" + meetingId));
            // 3 = organizer + Guest One + Guest Two.
            Assert.Equal(3, (int)count.SelectToken("$..participants"));
            // A DELETE with a body needs an HttpRequestMessage, since HttpClient.DeleteAsync sends
            // no content.
            var removed = await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "webmeeting/api/v1/participants/" + meetingId)
            {
                Content = JsonContent.Create(new[] { new { Email = "guest2@test.local" } })
            });
            Assert.True(removed.IsSuccessStatusCode, await removed.Content.ReadAsStringAsync());
            await McuRouterRun.Until(() => !client.GetStringAsync("webmeeting/api/v1/scheduled/" + meetingId).Result.Contains("guest2@test.local"));

            // the organizer's report over the period answers (no meeting held: no rows)
            var report = await client.GetAsync($"webmeeting/api/v1/reports/{organizer.Number}?startDate={DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}&endDate={DateTime.UtcNow.AddDays(1):yyyy-MM-dd}");
            Assert.True(report.IsSuccessStatusCode, await report.Content.ReadAsStringAsync());

            // deleted: gone from the phone system and from the bridge
            var deleted = await client.DeleteAsync("webmeeting/api/v1/scheduled/" + meetingId);
            Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
            // Copied to a plain int so that the polled lambda reads a fixed value rather than the
            // nullable made.
            var id = made.Value;
            await McuRouterRun.Until(() => PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id) == null);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("webmeeting/api/v1/scheduled/" + meetingId)).StatusCode);
            // Cleared so the finally block does not try to delete a row that is already gone.
            made = null;

            // ad hoc: an instant meeting in the organizer's room, named by the organizer's e-mail
            var adhoc = await client.PostAsync($"webmeeting/api/v1/adhoc?email={organizer.Number}@test.local&extension=&subject=Now", null);
            var adhocBody = await adhoc.Content.ReadAsStringAsync();
            Assert.True(adhoc.IsSuccessStatusCode, adhoc.StatusCode + " " + adhocBody);
            var adhocId = (string)JObject.Parse(adhocBody).SelectToken("$..meetingid");
            await McuRouterRun.Until(() => client.GetAsync("webmeeting/api/v1/scheduled/" + adhocId).Result.IsSuccessStatusCode);
            // Recorded so the finally block removes the ad hoc meeting as well.
            made = McuRouter.MeetingRowsTable.GetByMeetingId(adhocId).Result.Id;
        }
        finally
        {
            // The pattern match deletes only when an id is held; ?. skips a row the phone system
            // no longer has.
            if (made is int id) PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)?.Delete();
            // Removes the quick-meeting row on every outcome of the test.
            stat.Delete();
        }
    }

    [Fact]
    public async Task MeetingRows_AFullUpdateOfARowUnderANewMeetingId_ReplacesTheRowAndItsLink()
    {
        await McuRouterRun.App;
        // Next's upper bound is exclusive, so the id is a nine-digit number from 900000000 to
        // 999999998.
        var id = Random.Shared.Next(900000000, 999999999);
        // The extension is "9" + id, e.g. 912345678 gives 9912345678; the row is never saved and
        // serves only for its meeting object.
        using var meeting = McuRouterRun.QuickMeeting("9" + id, out var key);
        var obj = Wm.PortalServer.MeetingObj.Deserialize(meeting["pv_meeting_objects"]);
        // A local function, so each call serializes obj as it is at that moment; the second call
        // carries the id and link made anew.
        MeetingRow Row() => new() { Id = id, Action = ActionType.FullUpdate, MeetingObject = Wm.PortalServer.MeetingObj.Serialize(obj) };
        // The first id and link are kept so the test can check that neither resolves after the
        // replacement.
        var (oldId, oldLink) = (obj.MeetingId, obj.OpenLink);
        try
        {
            // The first FullUpdate inserts the row with the original meeting id and link.
            await McuRouter.MeetingRowsTable.Update([Row()]);
            // the phone system sends the row again with the meeting's id and link made anew
            Wm.PortalServer.Utility.FillMeetingData(obj, key);
            await McuRouter.MeetingRowsTable.Update([Row()]);
            // Two full updates under the same Id must leave one row, not two.
            Assert.Single((await McuRouter.MeetingRowsTable.GetAll()).Where(r => r.Id == id));
            Assert.Equal(obj.MeetingId, (await McuRouter.MeetingRowsTable.GetByOpenLink(obj.OpenLink)).Meeting.MeetingId);
            // Lookups of the stale id and link throw, so the table keeps no entry for either.
            await Assert.ThrowsAsync<Exception>(() => McuRouter.MeetingRowsTable.GetByMeetingId(oldId));
            await Assert.ThrowsAsync<Exception>(() => McuRouter.MeetingRowsTable.GetByOpenLink(oldLink));
        }
        finally
        {
            // A Deleted action carrying only the Id removes the row, whatever the asserts above
            // did.
            await McuRouter.MeetingRowsTable.Update([new MeetingRow { Id = id, Action = ActionType.Deleted }]);
        }
    }
}
