/*
 * Lets an authenticated caller trigger McuRouter.Scheduler.SendSetPbxParameters through a GET
 * route that is left out of the API description. An unauthenticated call gets 401 with the error
 * reply. Otherwise the method waits for the send to finish and answers 200 with no body.
 */
using Google;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/updateclient")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ForceClientUpdateController : WmController
    {
        static private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        [HttpGet]
        public async Task<IActionResult> GetAsync()
        {
            WMClasses.JApiReply reply = new WMClasses.JApiReply("Request Failed", "error");

            if (ApiUser == null)
            {
                // Invalid or Empty Auth header
                reply.ErrorInformation = ApiAuthError;
                return this.Unauthorized(reply);
            }
            await McuRouter.Scheduler.SendSetPbxParameters();
            
           
            return this.Ok();
        }
    }
}
