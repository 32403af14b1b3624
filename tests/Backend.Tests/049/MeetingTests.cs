using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// Scheduled web meetings (S_SCHEDULEDCONF records of the configuration stand-in) made, read,
/// changed and deleted by their organizer through the client library, and who may ask for them.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class MeetingTests
{
    static Task<Client> Organizer() => Client.LogIn(e =>
    {
        e.EmailAddress = e.Number + "@test.local";
        e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number);
    });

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
        var made = await a.Request<WebMeetingState>(NewMeeting("plan"));
        Assert.NotNull(made.Id);
        try
        {
            Assert.Equal(WebMeetingRole.Organizer, made.UserRole);
            Assert.Equal(a.Number, made.Organizer.ExtensionNumber);
            Assert.False(string.IsNullOrEmpty(made.Pin));

            var listed = await a.Request<WebMeetings>(new RequestGetWebMeetings());
            Assert.Equal("plan", Assert.Single(listed.Items, m => m.Id == made.Id).Name);

            var changed = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Name = "plan 2" });
            Assert.True(changed.Success, changed.Message);
            Assert.Equal("plan 2", (await a.Request<WebMeetings>(new RequestGetWebMeetings())).Items.Single(m => m.Id == made.Id).Name);
            // the pin stays what it was made with
            var pin = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Pin = made.Pin + "9" });
            Assert.Equal(ErrorCodes.WebMeetingPinIsReadonly, pin.ErrorType);

            var deleted = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Action = ActionType.Deleted });
            Assert.True(deleted.Success, deleted.Message);
            Assert.DoesNotContain((await a.Request<WebMeetings>(new RequestGetWebMeetings())).Items, m => m.Id == made.Id);
            made.Id = null;
        }
        finally
        {
            if (made.Id is int id) PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)?.Delete();
        }
    }

    [Fact]
    public async Task QuickMeetingIsNotDeleted()
    {
        await using var a = await Organizer();
        var made = await a.Request<WebMeetingState>(NewMeeting("quick"));
        using var stat = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", made.Id!.Value);
        try
        {
            // a quick meeting (one started at once) is one whose stored meeting says so
            var obj = Newtonsoft.Json.Linq.JObject.Parse(stat["pv_meeting_objects"]);
            obj.SelectToken("$..quickmeeting")!.Replace(1);
            stat["pv_meeting_objects"] = obj.ToString(Newtonsoft.Json.Formatting.None);
            stat.update();

            var refused = await a.Request<ResponseAcknowledge>(new WebMeetingState { Id = made.Id, Action = ActionType.Deleted });
            Assert.Equal(ErrorCodes.WebMeetingCannotDeleteQM, refused.ErrorType);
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
        await using var noName = await Client.LogIn(e => e.EmailAddress = e.Number + "@test.local");
        Assert.Equal(ErrorCodes.WebMeetingNoAccess, (await noName.Request<ResponseAcknowledge>(new RequestGetWebMeetings())).ErrorType);
        Assert.Equal(ErrorCodes.WebMeetingNoAccess, (await noName.Request<ResponseAcknowledge>(NewMeeting("no"))).ErrorType);

        await using var noMail = await Client.LogIn(e => e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number));
        Assert.Equal(ErrorCodes.WebMeetingNoEmail, (await noMail.Request<ResponseAcknowledge>(new RequestGetWebMeetings())).ErrorType);
    }
}
