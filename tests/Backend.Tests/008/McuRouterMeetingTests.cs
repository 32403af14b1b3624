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
            e.EmailAddress = e.Number + "@test.local";
            e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number);
        });
        // the extension's quick meeting, as 025's web-meeting scheduler keeps it in S_SCHEDULEDCONF
        var key = "k" + Guid.NewGuid().ToString("N")[..23];
        var quick = new Wm.PortalServer.MeetingObj
        {
            MeetingParams = new Wm.PortalServer.MeetingParams { MeetingTitle = "quick meeting", Note = "", MeetingStart = DateTime.UtcNow.AddMinutes(5), MeetingDuration = 60, Mcu = "", CanChangeMedia = 1, NeedOrganizer = 1, QuickMeeting = 1, OrganizerProperties = "AVT", ParticipantsProperties = "AVT" },
            Organizer = new Wm.PortalServer.ParticipantDetails { Name = "User " + organizer.Number, Email = organizer.Number + "@test.local", Extension = organizer.Number, Moderator = 1, Key = key },
            FriendlyName = "room" + organizer.Number,
            MeetingId = "", OpenLink = "", Logo = "", Theme = "", MeetingProfile = "0",
            Participants = [],
        };
        Wm.PortalServer.Utility.FillMeetingData(quick, key);
        using var stat = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", "*" + organizer.Number);
        stat["name"] = "quick meeting";
        stat["pin"] = "*" + organizer.Number;
        stat["endat"] = stat["startat"] = quick.MeetingParams.MeetingStart.ToString("yyyy-MM-dd HH\\:mm\\:ss");
        stat["target"] = organizer.Number;
        stat["pv_meeting_objects"] = _torreLin.Webmeeting.MeetingSerializer.Serialize(quick);
        stat["pv_meeting_type"] = "1";
        int? made = null;
        try
        {
            stat.update();
            await McuRouterRun.Until(() => McuRouter.MeetingRowsTable.GetQuickMeetingByExtension(organizer.Number).Result != null);

            using var client = await McuRouterRun.Client();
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
            var meetingId = (string)JObject.Parse(body).SelectToken("$..meetingid");
            Assert.False(string.IsNullOrEmpty(meetingId), body);
            made = (await McuRouter.MeetingRowsTable.GetByMeetingId(meetingId)).Id;
            // stored by the phone system
            Assert.NotNull(PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Value));

            var list = await client.GetStringAsync("webmeeting/api/v1/meetings?extension=" + organizer.Number);
            Assert.Contains("Review " + organizer.Number, list);
            var detail = await client.GetStringAsync("webmeeting/api/v1/scheduled/" + meetingId);
            Assert.Contains("guest1@test.local", detail);
        }
        finally
        {
            if (made is int id) PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)?.Delete();
            stat.Delete();
        }
    }
}
