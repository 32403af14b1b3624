/*
 * Carries one step of a local media server's sign-up to the central router and acts on the
 * router's answer. A GET brings the server's guid, an optional step number and an optional local
 * IP. The guid must already be in the onboard table before the caller's IP and the facility
 * credentials are sent to the router's onboard endpoint as a PATCH. On success, step 1 may re-key
 * the stored row under the router's host name, and step 2 enables and activates it. Every outcome
 * is plain text: the router's script, "OK", or a message built by FormatBashReply.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using McuRouter;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MyPhone.Notifications;
using ProtoBuf;
using WMClasses;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;
using System.Net;
using DateTime = System.DateTime;

namespace WebMeetingBridge
{
    [Route("webmeeting/onboard/{guid?}")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OnBoardController : WmController
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        private readonly IHttpClientFactory _clientFactory;
        public OnBoardController(IHttpClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        //../webmeeting/onboard/{guid}
        [HttpGet]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromRoute] [Required] string guid, [FromQuery] int? step, [FromQuery] string localIp)
        {
            // The guid is sanitized before it is used both as the table key and as a field sent to
            // the router.
            guid = Security.SanitizeParanoidString(guid);
            McuRow mc = await SM.McuOnBoardTable.GetByGuid(guid);
            // An unknown guid ends the request here, before any call to the router is made.
            if (mc == null)
            {
                MyLog.Warn("OnBoard MCU {0} not found", guid);
                return Content(FormatBashReply("OnBoard MCU Not Found"), new MediaTypeHeaderValue("text/plain"));
            }

            MyLog.Info("Sending ActivateMcu request to McuRouter " + Config.McuRouterFqdn);
            var mcuRouterUrl = new Uri("https://" + Config.McuRouterFqdn + "/manager/onboardmcu");
            // A missing step is sent as "0", and the switch below treats it the same way.
            var postData = new System.Collections.Generic.Dictionary<string, string>
            {
                { "facilityid", Config.PbxFacilityId },
                { "challenge", Config.ApiChallenge },
                { "email", Config.PbxErrorEmail },
                { "guid", guid },
                { "step", Convert.ToString(step ?? 0) },
            };

            if (localIp != null)
            {
                try
                {
                    if (System.Net.IPAddress.Parse(localIp).ToString() != localIp)
                        throw new Exception();
                    postData["localip"] = localIp;
                }
                catch (Exception)
                {
                    return Content(FormatBashReply("Invalid Local IP"), new MediaTypeHeaderValue("text/plain"));
                }
            }

            // The caller's address is always sent as "ip", and step 2 later stores this same value
            // as the row's McuIp.
            postData["ip"] = ClientIPAddress.ToString();

            try
            {
                var httpClient = _clientFactory.CreateClient();
                // Step 2 gets a limit of 90 instead of 30, so that step is allowed more time than
                // the others.
                JHttpReply httpReply = await SendJsonHttpRequest(mcuRouterUrl, DefaultUserAgent(), postData, httpClient, HttpMethod.Patch, (step == 2 ? 90 : 30));
                var onBoardMcuReply = new JOnBoardMcuReply(httpReply.Content);
                if (onBoardMcuReply.Result)
                {
                    switch (step ?? 0)
                    {
                        case 0:
                            break;

                        // Step 1 acts only when the router returned a host name. Otherwise the
                        // router's script is returned unchanged.
                        case 1:
                            if (string.IsNullOrEmpty(onBoardMcuReply.McuFqdn))
                                break;

                            MyLog.Debug("WMR McuFqdn={0}", onBoardMcuReply.McuFqdn);
                            // Verify supplied McuIp on 1st step
                            McuRow row = await SM.McuOnBoardTable.GetByGuid(guid);
                            if (row != null)
                            {
                                MyLog.Debug("PBX McuFqdn={0}", row.McuHost);
                                // The row is re-keyed only when the names differ and InstallMode
                                // is 2. The old host key is removed first, and the row is then set
                                // under the new name.
                                if (row.McuHost != onBoardMcuReply.McuFqdn && onBoardMcuReply.InstallMode == 2)
                                {
                                    await SM.McuOnBoardTable.Remove(row.McuHost);
                                    MyLog.Info("Updating OnBoard MCU {0}=>{1}", row.McuHost.ToString(), onBoardMcuReply.McuFqdn);
                                    row.McuHost = onBoardMcuReply.McuFqdn;
                                    await SM.McuOnBoardTable.Set(row.McuHost, row);
                                }
                            }
                            else
                                MyLog.Warn("OnBoard MCU not found: {0}", guid);
                            break;

                        case 2:
                            // The host's entry in Mcus is removed and UpdateAsync runs once before
                            // the row is saved as enabled and active, and once after.
                            MyLog.Info("Enabling OnBoard MCU {0}", mc.McuHost);
                            await SM.Mcus.Remove(mc.McuHost);
                            await SM.McuManager.UpdateAsync();
                            mc.Enabled = true;
                            mc.Active = true;
                            mc.McuIp = postData["ip"];
                            mc.TsActivated = DateTime.UtcNow;
                            await SM.McuOnBoardTable.Update(mc.McuHost, mc);
                            await SM.McuManager.UpdateAsync();
                            // The step 2 caller receives "OK" instead of the router's script.
                            onBoardMcuReply.Script = "OK";
                            break;

                        // A step outside 0 to 2 is refused only at this point, after the router
                        // has already been sent the request.
                        default:
                            return Content(FormatBashReply("Bad Request"), new MediaTypeHeaderValue("text/plain"));
                    }
                    return Content(onBoardMcuReply.Script, new MediaTypeHeaderValue("text/plain"));
                }
                else
                {
                    httpClient.CancelPendingRequests();
                    MyLog.Warn("WMR Request Failed for OnBoard MCU {0} with error {1}", mc.McuHost, onBoardMcuReply.Error);
                    // Step 2 receives the router's error text as is. The other steps receive it
                    // sanitized and wrapped by FormatBashReply.
                    return Content(step == 2 ? onBoardMcuReply.Error : FormatBashReply(Security.SanitizeSimpleString(onBoardMcuReply.Error)), new MediaTypeHeaderValue("text/plain"));
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from parsing the router's reply, is logged and
                // falls through to the generic failure reply below.
                MyLog.Warn("WMR Request Failed for OnBoard MCU {0} with error {1}", mc.McuHost, e.Message);
            }

            return Content(FormatBashReply("WMR Request Failed"), new MediaTypeHeaderValue("text/plain"));
        }

    }
}
