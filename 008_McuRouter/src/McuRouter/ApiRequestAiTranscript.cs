/*
 * Asks the router for finished AI transcripts, sending only facility id and challenge. ApiHandler
 * queues this command when a registration reply reports finished transcriptions, and it forwards
 * the transcripts that come back.
 */
using System;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class ApiRequestAiTranscript : ApiCommand
{
    public ApiRequestAiTranscript()
    {
        RequestMethod = HttpMethod.Post;
        Command = ApiCommandType.RequestAiTranscript;
        Attempts = 3;
        Delay = 60;
        Url = new Uri("https://" + Config.McuRouterFqdn + "/manager/requestaitranscript");
    }

    public override HttpContent GetContent()
    {
        return new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.ApiChallenge)), "challenge" }
                };
    }
}
