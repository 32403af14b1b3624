/*
 * Asks the router to convert a session's recording with the given profile, sent as a POST of
 * facility id, meeting id, session id and profile.
 */
using MyPhone.Notifications;
using System;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class ApiRequestConversion : ApiCommand
{

	public string MeetingId { get; private set; }
    public string SessionId { get; private set; }
	public string Profile { get; private set; }

	/// <summary>
	/// Allows up to 60 attempts with a delay of 60, far more than the other commands. ApiHandler
	/// takes no action on its reply.
	/// </summary>
	public ApiRequestConversion(string meetingId, string sessionId, string profile)
    {
        RequestMethod = HttpMethod.Post;
        Command = ApiCommandType.RequestConversion;
        Attempts = 60;
        Delay = 60;
        Url = new Uri("https://" + Config.McuRouterFqdn + "/manager/requestconversion");
        SessionId = sessionId;
		MeetingId = meetingId;
        Profile = profile;
	}

    public override HttpContent GetContent()
    {
        return new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(MeetingId)), "meetingid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(SessionId)), "sessionid" },
					 { new ByteArrayContent(Encoding.UTF8.GetBytes(Profile)), "profile" }
                };
    }
}
