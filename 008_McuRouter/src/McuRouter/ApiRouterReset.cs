/*
 * Posts facility id and challenge to the routerreset endpoint of the router whose FQDN is passed
 * in, rather than the currently configured one.
 */
using MyPhone.Notifications;
using System;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class ApiRouterReset : ApiCommand
{
	string ApiChallenge { get; set; }

	public ApiRouterReset(string oldRouterFqdn)
	{
        RequestMethod = HttpMethod.Post;
        Command = ApiCommandType.RouterReset;
        Attempts = 10;
        Delay = 10;
        Url = new Uri("https://" + oldRouterFqdn + "/manager/routerreset");
        // Captured now so this challenge is sent even if the configuration changes before the
        // request goes out.
        ApiChallenge = Config.ApiChallenge;
    }

    public override HttpContent GetContent()
    {
        return new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(ApiChallenge)), "challenge" }
                };
    }
}
