/*
 * Posts a meeting's state to the router's meetingupdate endpoint. The state goes as an already
 * serialized meeting object, along with the session id, facility id and challenge.
 */
using MyPhone.Notifications;
using System;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class MeetingUpdate : ApiCommand
{
    public string SessionId { get; private set; }
	public string RouterMeetingObj { get; private set; }

	public MeetingUpdate(string sessionId, string routerMeetingObj)
    {
        RequestMethod = HttpMethod.Post;
        Command = ApiCommandType.MeetingUpdate;
        Attempts = 10;
        Delay = 10;
        Url = new Uri("https://" + Config.McuRouterFqdn + "/manager/meetingupdate");
        SessionId = sessionId;
		RouterMeetingObj = routerMeetingObj;
	}

    public override HttpContent GetContent()
    {
        // The challenge is read when the content is built, not at construction, so it reflects the
        // configuration at that moment; ApiRouterReset instead keeps the value from construction.
        return new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(RouterMeetingObj)), "meetingobj" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(SessionId)), "sessionid" },
					 { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.ApiChallenge)), "challenge" }
                };
    }
}
