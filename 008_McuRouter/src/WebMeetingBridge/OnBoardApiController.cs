/*
 * Manages on-board MCUs through one route: GET reports them, POST creates one, DELETE removes one
 * by guid, and PATCH either sends an update command to one MCU or switches the on-board feature on
 * or off. Each handler first requires an authenticated ApiUser and replies with a JApiReplyResult
 * serialized as JSON. Listings come from the tables held by SM and have fields removed before they
 * are returned. In GET and PATCH, API parameter and phone system exceptions become 400 with their
 * message, and other exceptions become a generic 500.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using NLog;
using System.ComponentModel.DataAnnotations;
using WMClasses;
using CustomMessages;
using McuRouter;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/onboard/{guid?}")]
    [Route("webmeeting/api/v1/onboard")]
    public class OnBoardApiController : WmController
    {
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        [HttpGet]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> GetAsync([FromQuery] bool details=false)
        {
            // Starts as an empty result reply; Status is set to success only after all listings
            // are built.
            JApiReplyResult reply = new();
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // Listing requires the feature to be enabled (configuration value 1); otherwise the
            // reply is 400 with a hint to check configuration and license.
            if (Config.McuOnBoardConfiguration != 1)
            {
                reply.ErrorInformation = "OnBoard MCU not enabled. Check your PBX configuration and license";
                return BadRequest(reply);
            }

            try
            {
                // onboardmcus is always present, though it may be empty; mcus and router are added
                // only when details=true.
                reply.Result = new JObject
                {
                    ["onboardmcus"] = new JArray()
                };

                if (details == true)
                {
                    reply.Result["mcus"] = new JArray();
                    reply.Result["router"] = new JArray();

                    // Each table is read only when SM holds it; a null table leaves its array
                    // empty.
                    if (SM.Mcus != null)
                    {
                        List<McuData> listMcus = await SM.Mcus.GetAll();
                        foreach (var it in listMcus)
                        {
                            JObject jo = await it.ToJsonConvertibleAsync();
                            // cloud and version are lifted out of the nested mcu object before
                            // that object is removed; a missing version becomes an empty string.
                            jo["cloud"] = (jo["mcu"] as JObject)?["cloud"];
                            // Slashes are turned into underscores before sanitizing and restored
                            // afterwards, so slashes are never handed to the sanitizer.
                            jo["version"] = (Security.SanitizeParanoidString(((string)(jo["mcu"] as JObject)?["version"] ?? "").Replace('/', '_'))).Replace('_', '/');
                            jo.Remove("mcu");
                            // Restart time, the score fields, the update interval and the system
                            // message flag are dropped from each MCU entry.
                            jo.Remove("restarttime");
                            jo.Remove("score");
                            jo.Remove("scorenetwork");
                            jo.Remove("scoreparts");
                            jo.Remove("scorecpu");
                            jo.Remove("updateinterval");
                            jo.Remove("sysmsg_enabled");
                            ((JArray)reply.Result["mcus"]).Add(jo);
                        }
                    }

                    if (SM.Router != null)
                    {
                        List<RouterData> listRouters = await SM.Router.GetAll();
                        foreach (var ir in listRouters)
                        {
                            JObject jor = await ir.ToJsonConvertibleAsync();
                            ((JArray)reply.Result["router"]).Add(jor);
                        }
                    }

                }

                // The feature check repeats here, but the request has already returned when the
                // feature is off.
                if (Config.McuOnBoardConfiguration == 1 && SM.McuOnBoardTable != null)
                {
                    var list = await SM.McuOnBoardTable.GetAll();
                    foreach (var row in list)
                    {
                        JObject jo = await row.ToJsonConvertibleAsync();
                        // Version, location, capacity, zone, secret and cloud fields are removed
                        // from each on-board row before it is added.
                        jo.Remove("version");
                        jo.Remove("country");
                        jo.Remove("countryname");
                        jo.Remove("cityname");
                        jo.Remove("latitude");
                        jo.Remove("longitude");
                        jo.Remove("bandcap");
                        jo.Remove("partscap");
                        jo.Remove("manualgeo");
                        jo.Remove("zone");
                        jo.Remove("secret");
                        jo.Remove("cloud");
                        ((JArray)reply.Result["onboardmcus"]).Add(jo);
                    }
                }

                reply.Status = "success";
            }
            catch (Exception e)
            {
                // Parameter and phone system exceptions pass their message to the caller with 400;
                // any other exception is logged and answered with a generic 500.
                if (e is ApiInvalidParameterException || e is ApiRequiredParameterException || e is ApiMyPhoneException)
                {
                    reply.ErrorInformation = e.Message;
                    return BadRequest(reply);
                }
                else
                {
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }
            }

            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }

        /// <summary>
        /// Creates a new on-board MCU and returns its guid, host and install script.
        /// </summary>
        [HttpPost]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> PostAsync([FromQuery] int serverOs = 0)
        {
            JApiReplyResult reply = new();
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            try
            {
                // A null result from CreateMcu gives a bare 400 with no body; an exception is
                // logged and gives 400 with the exception message.
                McuRow? newMcu = await OnBoardMcu.CreateMcu();
                if (newMcu != null)
                {
                    reply.Status = "success";
                    reply.Result = new JObject {
                        { "guid"  , newMcu.Guid },
                        { "host"  , newMcu.McuHost },
                        { "script", newMcu.InstallScript }
                    };
                }
                else
                {
                    return BadRequest();
                }
            }
            catch (Exception e)
            {
                MyLog.Error(e.Message);
                reply.ErrorInformation = e.Message;
                return BadRequest(reply);
            }
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }

        /// <summary>
        /// Deletes the on-board MCU with the given guid; the on-board feature must be enabled.
        /// </summary>
        [HttpDelete]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> DeleteAsync([FromRoute][Required] string guid)
        {
            JApiReplyResult reply = new();
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            if (Config.McuOnBoardConfiguration != 1)
            {
                reply.ErrorInformation = "OnBoard MCU not enabled. Check your PBX configuration and license";
                return BadRequest(reply);
            }

            try
            {
                // Delete returning false gives a bare 400; an exception gives 400 with its message
                // and is not logged.
                if (await OnBoardMcu.Delete(guid))
                {
                    reply.Status = "success";
                }
                else
                {
                    return BadRequest();
                }
            }
            catch (Exception e)
            {
                reply.ErrorInformation = e.Message;
                return BadRequest(reply);
            }
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }

        /// <summary>
        /// With a guid in the route, PATCH runs a per-MCU command, and only "update" is accepted;
        /// without a guid, it turns the on-board feature on or off according to enabled.
        /// </summary>
        [HttpPatch]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> PatchAsync([FromRoute]string? guid, [FromQuery] string command, [FromQuery] bool enabled = false)
        {
            JApiReplyResult reply = new();
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            try
            {
                if (guid != null)
                {
                    if (command == "update")
                    {
                        // The guid is looked up in the on-board table, then the live MCU is found
                        // by the row's host FQDN; a missing row, an MCU that is not found or a
                        // cloud MCU each give a bare 404.
                        var mRow = await SM.McuOnBoardTable.GetByGuid(guid);
                        if (mRow != null)
                        {
                            Mcu? om = await McuManager.GetMcuFromFqdn(mRow.McuHost);
                            if (om != null && !om.Cloud)
                            {
                                // The update request carries the configured version URL and the
                                // command name; CreateOnBoardMcuUpdate returns a task that is
                                // awaited when passed to TrySendAsync, and the reply is marked
                                // success once that call returns.
                                var command2 = RemoteServiceRequest.CreateOnBoardMcuUpdate(new JObject { {"versionurl", Config.OnBoardMcuVersionUrl }, { "operation", command } });

                                await om.TrySendAsync(await command2);

                                MyLog.Info("OnBoard MCU {0} Update command sent, version {1}", mRow.McuHost, Config.OnBoardMcuVersionUrl);

                                reply.Status = "success";
                            }
                            else
                            {
                                MyLog.Warn("OnBoard MCU {0} not connected", mRow.McuHost);
                                return NotFound();
                            }
                        }
                        else
                        {
                            MyLog.Warn("OnBoard MCU {0} not found", guid);
                            return NotFound();
                        }
                    }
                    else
                    {
                        // Any command other than "update" throws, and the catch turns that into
                        // 400 "Invalid Command".
                        throw new ApiInvalidParameterException("Invalid Command");
                    }
                }
                else
                {
                    // Only a change of state is accepted, disabling when enabled or enabling when
                    // disabled; asking for the current state throws and gives 400.
                    if (Config.McuOnBoardConfiguration == 1)
                    {
                        if (enabled == false)
                        {
                            // The switch writes WEBMEETING_ONBOARD first, then resets SM, then
                            // queues a router reset for the router FQDN and the PBX parameters;
                            // the enable path below runs the same steps with the value "1".
                            await Config.WritePbxConfigAsync("WEBMEETING_ONBOARD", "0");
                            await SM.ResetAsync();
                            await McuRouter.ApiHandler.Append(new ApiRouterReset(Config.McuRouterFqdn), true);
                            await McuRouter.ApiHandler.TryAppendSetPbxParameters(true);
                            reply.Status = "success";
                        }
                        else
                        {
                            throw new ApiInvalidParameterException("OnBoard Already Enabled");
                        }
                    }
                    else
                    {
                        if (enabled == true)
                        {
                            await Config.WritePbxConfigAsync("WEBMEETING_ONBOARD", "1");
                            await SM.ResetAsync();
                            await McuRouter.ApiHandler.Append(new ApiRouterReset(Config.McuRouterFqdn), true);
                            await McuRouter.ApiHandler.TryAppendSetPbxParameters(true);
                            reply.Status = "success";
                        }
                        else
                        {
                            throw new ApiInvalidParameterException("OnBoard Already Disabled");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e is ApiInvalidParameterException || e is ApiRequiredParameterException || e is ApiMyPhoneException)
                {
                    reply.ErrorInformation = e.Message;
                    return BadRequest(reply);
                }
                else
                {
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }
            }

            // Every successful PATCH ends here with a 200 JSON reply.
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
