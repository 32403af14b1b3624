/*
 * Checks the bridge's edges one at a time: API key checks, scheduling for an extension with no
 * meeting room, and MCU requests answered through a line property. It also covers secrets kept out
 * of the log on a settings reload, the challenge on callbacks, and guest tokens without a facility
 * id. Every test reaches the one static bridge through McuRouterRun, which starts it on first use.
 * Tests that change shared settings put them back in finally, so that the tests sharing the bridge
 * see them unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using Backend.Tests.Part067;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part008;

[Collection(ManagementConsoleCollection.Name)]
public class McuRouterTests
{
    [Fact]
    public async Task RestApi_RefusesAMissingOrWrongKey_AndListsMeetingsUnderTheRightOne()
    {
        using var none = await McuRouterRun.Client(withKey: false);
        Assert.Equal(HttpStatusCode.Unauthorized, (await none.GetAsync("webmeeting/api/v1/meetings")).StatusCode);
        // The header is added to the same client, so the second request differs from the first
        // only in carrying a wrong key.
        none.DefaultRequestHeaders.Add("BRIVOLIA-ApiKey", "not-the-key");
        var wrong = await none.GetAsync("webmeeting/api/v1/meetings");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Contains("API Authentication Failed", await wrong.Content.ReadAsStringAsync());

        using var client = await McuRouterRun.Client();
        var list = await client.GetAsync("webmeeting/api/v1/meetings");
        // Only checks that the right key gets through; the list may be empty.
        Assert.NotEqual(HttpStatusCode.Unauthorized, list.StatusCode);
        Assert.DoesNotContain("Authentication", await list.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RestApi_RefusesToScheduleForAnOrganizerWithoutAMeetingRoomInThePhoneSystem()
    {
        using var client = await McuRouterRun.Client();
        // the API takes organizers of up to six digits
        var organizer = PhoneSystem.Root.GetTenant().CreateExtension("68" + Random.Shared.Next(0, 9999).ToString("D4"));
        organizer.FirstName = "Meeting";
        organizer.LastName = "Organizer";
        // Unlike the meeting tests, no WM_FRIENDLYNAME is set, so the extension has an e-mail
        // address but no meeting room.
        organizer.EmailAddress = organizer.Number + "@test.local";
        organizer.Save();
        try
        {
            var created = await client.PostAsJsonAsync("webmeeting/api/v1/scheduled", new
            {
                Extension = organizer.Number,
                DateTime = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Duration = 30,
                Subject = "Meeting " + organizer.Number,
                Participants = new[] { new { Name = "Guest One", Email = "guest1@test.local" } }
            });
            // the phone system mirrors no room of this organizer's to the bridge
            Assert.Equal(HttpStatusCode.NotFound, created.StatusCode);
            Assert.Contains("Extension Not Found", await created.Content.ReadAsStringAsync());
        }
        finally
        {
            // Removes the extension even when an assert failed, so later tests do not see it.
            organizer.Delete();
        }
    }

    [Fact]
    public async Task ConfigEvents_AnswersAnOnBoardRequestInTheSameParameter()
    {
        await McuRouterRun.App;
        var line = (ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number);
        // Asks to delete an MCU id that does not exist; the request expires five minutes out, in
        // round-trip ("o") format.
        line.SetProperty("WMCM_MCU_REQUEST", new JObject { ["Operation"] = "Delete", ["McuId"] = "no-such-mcu", ["RequestExpiration"] = DateTime.UtcNow.AddMinutes(5).ToString("o") }.ToString());
        line.Save();
        // The line is fetched anew on each poll, so that the bridge's write of its answer into the
        // same property becomes visible.
        await McuRouterRun.Until(() => ((ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number)).GetPropertyValue("WMCM_MCU_REQUEST")?.Contains("Failure") == true);
        var answer = JObject.Parse(((ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number)).GetPropertyValue("WMCM_MCU_REQUEST"));
        // The answer keeps the request's Operation and McuId next to the Failure result.
        Assert.Equal("Delete", (string)answer["Operation"]);
        Assert.Equal("no-such-mcu", (string)answer["McuId"]);
    }

    [Fact]
    public async Task SettingsLoad_AtTheDefaultLogLevel_WritesNoParameterValueToTheLog()
    {
        await McuRouterRun.App;
        // The current values are read first, so the finally block can put them back.
        var level = McuRouter.Config.ReadPbxConfig("SYSTEMLOGGINGLEVEL", "");
        var password = McuRouter.Config.ReadPbxConfig("WMCM_MCUMANAGER_PASSWORD", "");
        var secret = "manager-pw-" + Guid.NewGuid().ToString("N")[..8];
        // With SYSTEMLOGGINGLEVEL at 3, Load logs at Debug, as the Level=Debug assert checks.
        McuRouter.PbxParametersTable.Update("SYSTEMLOGGINGLEVEL", "3");
        McuRouter.PbxParametersTable.Update("WMCM_MCUMANAGER_PASSWORD", secret);
        try
        {
            // Load rereads the parameters; the password assert shows that the new values took
            // effect before the log is read.
            McuRouter.Config.Load();
            Assert.Equal(secret, McuRouter.Config.McuManagerPassword);
            // FileShare.ReadWrite | FileShare.Delete lets the test open the log while the bridge's
            // logger still holds it for writing.
            using var file = new FileStream(Path.Combine(McuRouter.Config.LogDirectory, "BRIVOLIAWebMeeting.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var log = new StreamReader(file).ReadToEnd();
            Assert.Contains("Level=Debug", log);
            Assert.DoesNotContain(secret, log);
        }
        finally
        {
            McuRouter.PbxParametersTable.Update("SYSTEMLOGGINGLEVEL", level);
            McuRouter.PbxParametersTable.Update("WMCM_MCUMANAGER_PASSWORD", password);
            // Reloads after restoring, so the bridge's config in memory matches the parameters
            // again for later tests.
            McuRouter.Config.Load();
        }
    }

    [Fact]
    public async Task Callbacks_RefuseAWrongChallenge()
    {
        using var client = await McuRouterRun.Client(withKey: false);
        // The form carries a wrong challenge and an MCU name; the reply must be 401.
        var reply = await client.PostAsync("webmeeting/mcureset", new FormUrlEncodedContent(new Dictionary<string, string> { ["challenge"] = "wrong", ["mcuFqdn"] = "mcu.test.local" }));
        Assert.Equal(HttpStatusCode.Unauthorized, reply.StatusCode);
    }

    [Fact]
    public async Task GuestToken_IsRefusedWithoutAFacilityId()
    {
        using var client = await McuRouterRun.Client(withKey: false);
        // The headers are those a browser would send behind an HTTPS proxy, with the PBX's own
        // FQDN as Host.
        client.DefaultRequestHeaders.Add("X-Forwarded-Proto", "https");
        client.DefaultRequestHeaders.Host = McuRouter.Portal.PbxFqdn;
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
        // the guest page the phone system serves (an empty one answers 404 before anything else)
        var index = PhoneSystem.Root.GetParameterValue("WEBMEETING_INDEX");
        PhoneSystem.Root.SetParameter("WEBMEETING_INDEX", "<html>guest page</html>");
        try
        {
            // Polled because the bridge takes up the parameter change asynchronously.
            await McuRouterRun.Until(() => McuRouter.Config.ClientIndexHtml == "<html>guest page</html>");
            // the licence stand-in refuses: 049 hands on an empty facility id
            Assert.Equal("", McuRouter.Config.PbxFacilityId);
            var reply = await client.PostAsync("webmeeting/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["meeting_key"] = "somekey", ["access_token"] = "" }));
            var body = await reply.Content.ReadAsStringAsync();
            // Only the code in the body is asserted; the status is put into the message to help
            // diagnose a failure.
            Assert.True(body.Contains("0x0014"), reply.StatusCode + " " + body);
        }
        finally
        {
            // ?? "" covers a parameter that had no value before the test.
            PhoneSystem.Root.SetParameter("WEBMEETING_INDEX", index ?? "");
        }
    }
}
