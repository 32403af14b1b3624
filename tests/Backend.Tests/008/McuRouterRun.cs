using Backend.Tests.Part067;
using Microsoft.AspNetCore.Builder;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part008;

/// <summary>
/// The web-meeting bridge as its Program starts it, connected to the running 067 host (whose
/// MyPhone endpoint serves it through 049's WmBridge) with a bridge line of its own
/// (WEBRTC_ACTIVE_BRIDGE=1). One run a test process: the bridge's state is static, and so is 049's.
/// </summary>
internal static class McuRouterRun
{
    public const string ApiKey = "api-key-of-the-008-tests";
    public const string Converter = "conv1.vendor.example";

    public static ExternalLine Line { get; private set; }

    static readonly Lazy<Task<WebApplication>> app = new(async () =>
    {
        _ = ManagementConsoleHost.Host;
        await WebMeetingClusterRun.Started;
        var ps = PhoneSystem.Root;
        // 049 takes a line marked WEBRTC_ACTIVE_BRIDGE on the web-meeting gateway type as a web-meeting bridge
        var gateway = ps.CreateGateway();
        gateway.Type = GatewayType.WebMeetingBridge;
        gateway.Save();
        Line = ps.GetTenant().CreateExternalLine(gateway, "8" + Random.Shared.Next(1000000, 9999999));
        Line.AuthPassword = "pw" + Guid.NewGuid().ToString("N")[..8];
        Line.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");
        // a recording converter of the cluster (the bridge's settings are properties of its line), whose first
        // channel connection is refused
        Line.SetProperty("WMCM_CONVERTER_LIST", $$$"""{"{{{Converter}}}":{"id":1,"host":"{{{Converter}}}","port":443,"name":"Converter","enabled":true,"secret":"converter-secret","zone":""}}""");
        WebMeetingClusterRun.Cluster.RefuseChannels(1);
        Line.Save();
        ps.SetParameter("WEBMEETING_APIKEY", GenericUtilsNet.SecurityUtils.GetBasicAPIKeyHash(ApiKey));
        File.WriteAllText(Path.Combine(GenericUtilsNet.PathUtils.GetAppDataBinPath(), "BRIVOLIAGatewayService.config.json"),
            $$"""{"Bridges":[{"MyPhoneUri":"{{new Uri(ManagementConsoleHost.BaseAddress, "MyPhone/MPWebService.asmx")}}","User":"{{Line.Number}}","Password":"{{Line.AuthPassword}}"}]}""");
        var built = McuRouter.Program.Build(["--McuRouter:Port=0"]);
        await built.StartAsync();
        await Until(() => McuRouter.Config.MyPhoneConnector.Ready, 60);
        return built;
    });

    public static Task<WebApplication> App => app.Value;

    public static async Task<HttpClient> Client(bool withKey = true)
    {
        var client = new HttpClient { BaseAddress = new Uri((await App).Urls.First() + "/") };
        if (withKey) client.DefaultRequestHeaders.Add("BRIVOLIA-ApiKey", ApiKey);
        return client;
    }

    /// <summary>
    /// The extension's quick meeting, as 025's web-meeting scheduler keeps it in S_SCHEDULEDCONF (not yet saved), and
    /// its organizer's key. The extension needs an e-mail address and WM_FRIENDLYNAME for 049 to mirror it.
    /// </summary>
    public static Statistics QuickMeeting(string number, out string key)
    {
        key = "k" + Guid.NewGuid().ToString("N")[..23];
        var quick = new Wm.PortalServer.MeetingObj
        {
            MeetingParams = new Wm.PortalServer.MeetingParams { MeetingTitle = "quick meeting", Note = "", MeetingStart = DateTime.UtcNow.AddMinutes(5), MeetingDuration = 60, Mcu = "", CanChangeMedia = 1, NeedOrganizer = 1, QuickMeeting = 1, OrganizerProperties = "AVT", ParticipantsProperties = "AVT" },
            Organizer = new Wm.PortalServer.ParticipantDetails { Name = "User " + number, Email = number + "@test.local", Extension = number, Moderator = 1, Key = key },
            FriendlyName = "room" + number,
            MeetingId = "", OpenLink = "", Logo = "", Theme = "", MeetingProfile = "0",
            Participants = [],
        };
        Wm.PortalServer.Utility.FillMeetingData(quick, key);
        var stat = PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", "*" + number);
        stat["name"] = "quick meeting";
        stat["pin"] = "*" + number;
        stat["endat"] = stat["startat"] = quick.MeetingParams.MeetingStart.ToString("yyyy-MM-dd HH\\:mm\\:ss");
        stat["target"] = number;
        stat["pv_meeting_objects"] = _torreLin.Webmeeting.MeetingSerializer.Serialize(quick);
        stat["pv_meeting_type"] = "1";
        return stat;
    }

    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
            await Task.Delay(100);
        Xunit.Assert.True(done());
    }
}
