/*
 * Serves a debug monitor page, and also uses the same GET endpoint to register or remove
 * self-hosted MCU servers with the MCU router. A request with addmcu=1 or a deletemcu guid calls
 * the router's onboard endpoint and updates the shared onboard table. Otherwise RenderMonitorAsync
 * reads the shared state tables and builds HTML tables for connected MCUs, router links, active
 * meetings and onboarded MCUs. RenderHeaders and RenderData turn each row's JSON object into table
 * cells, and the first row of each table fixes its column headers. With refresh=1 only the monitor
 * fragment is returned, without the page shell.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using NLog;
using Wm.PortalServer;
using WMClasses;
using DataLayer;

namespace WebMeetingBridge {
    [Route ("webmeeting/debug")]
    [ApiExplorerSettings (IgnoreApi = true)]
    public class WebMeetingDebugController : WmController {
        readonly IHttpClientFactory _clientFactory;

        public WebMeetingDebugController (IHttpClientFactory clientFactory) {
            _clientFactory = clientFactory;
        }
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger ();

        [HttpGet]
        [Produces ("text/html")]
        public async Task<IActionResult> GetAsync ([FromQuery] string deletemcu, [FromQuery] int? addmcu, [FromQuery] int? refresh, [FromQuery] OnBoardMcuServerOS serverOs = OnBoardMcuServerOS.Ubuntu) {
            var remoteIp = this.HttpContext.Connection.RemoteIpAddress;
            if (!McuRouter.Config.WebMeetingDebug || this.Request.Host.Host != "127.0.0.1" || remoteIp == null || !IPAddress.IsLoopback (remoteIp)) return Unauthorized ();
            string output = "";
            if (addmcu == 1) {
                MyLog.Info ("Sending AddMcu request to McuRouter " + McuRouter.Config.McuRouterFqdn);
                Uri url = new Uri ("https://" + McuRouter.Config.McuRouterFqdn + "/manager/onboardmcu");
                // The server OS is sent as its enum's integer value in string form, not as its
                // name.
                var postData = new Dictionary<string, string> () { { "facilityid", McuRouter.Config.PbxFacilityId }, { "challenge", McuRouter.Config.ApiChallenge }, {"serverOs", Convert.ToString((int) serverOs)} };
                try {
                    JHttpReply httpResult = await SendJsonHttpRequest (url, DefaultUserAgent (), postData, _clientFactory.CreateClient (), HttpMethod.Post, 30);
                    var jReply = new JOnBoardMcuReply (httpResult.Content);
                    // When the router reply's Result is false the request gets 400 and nothing is
                    // stored locally.
                    if (jReply.Result) {
                        // The new row points at the FQDN the router assigned, with an empty IP and
                        // port 443. It starts inactive, not cloud, disabled and with status 0, so
                        // it is recorded but not yet in service.
                        var mr = new McuRouter.McuRow(new  JObject() {
                        {"host",jReply.McuFqdn},
                        {"ip",""},
                        {"port",443}
                                })
                        {
                            Active = false, Cloud = false, Enabled = false,
                            Guid = jReply.Guid, ServerStatus = 0, TsCreated = DateTime.UtcNow,
                            InstallScript = $"source <(curl -s {McuRouter.Portal.PbxUrl}webmeeting/onboard/{jReply.Guid})",
                            ServerOS = serverOs
                        };
                        // The onboard table is keyed by the MCU FQDN here; the delete branch later
                        // removes the entry using the row's McuHost.
                        await McuRouter.SM.McuOnBoardTable.Set (jReply.McuFqdn, mr);
                        return Content (jReply.ToString (), "application/json");
                    } else {
                        return BadRequest ();
                    }

                } catch (Exception) {
                    // Any exception from the router call, the reply parsing or the table write
                    // surfaces as this one generic exception.
                    throw new Exception ("WMR Request Failed");
                }
            } else if (!string.IsNullOrEmpty (deletemcu)) {
                MyLog.Info ("Sending DeleteMcu request to McuRouter " + McuRouter.Config.McuRouterFqdn);
                Uri url = new Uri ("https://" + McuRouter.Config.McuRouterFqdn + "/manager/onboardmcu");
                var postData = new Dictionary<string, string> () { { "facilityid", McuRouter.Config.PbxFacilityId }, { "challenge", McuRouter.Config.ApiChallenge } };
                // The guid is sanitized once, so the router request and the local lookup both use
                // the same value.
                deletemcu = McuRouter.Security.SanitizeParanoidString (deletemcu);
                postData.Add ("guid", deletemcu);
                var mr = await McuRouter.SM.McuOnBoardTable.GetByGuid (deletemcu);
                // An unknown guid returns 404 without contacting the router.
                if (mr != null) {
                    try {
                        JHttpReply httpResult = await SendJsonHttpRequest (url, DefaultUserAgent (), postData, _clientFactory.CreateClient (), HttpMethod.Delete, 30);
                        var jReply = new JReply (httpResult.Content);
                        // The local row is removed and the MCU manager refreshed before the reply
                        // is checked. The row therefore disappears locally even when the router
                        // reports failure and the response is 400.
                        await McuRouter.SM.McuOnBoardTable.Remove (mr.McuHost);
                        await McuRouter.SM.McuManager.UpdateAsync ();
                        if (jReply.Result) {
                            return Content (jReply.ToString (), "application/json");
                        } else {
                            return BadRequest ();
                        }
                    } catch (Exception) {
                        throw new Exception ("WMR Request Failed");
                    }
                } else {
                    return NotFound ();
                }
            }
            // refresh=1 returns only the monitor markup. Any other value wraps it in a full page
            // whose script and stylesheet URLs carry the PBX version.
            if(refresh==1) {
                output += await RenderMonitorAsync();
            } else {
                output = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><link rel=\"icon\" type=\"image/png\" href=\"data:image/png;base64,iVBORw0KGgo=\">";
                output += "<title>BRIVOLIA WebMeeting Debug Monitor</title>";
                output += $"<script src='https://wmr-cdn.example/js/jquery-3.6.1.min.js'></script>";
                output += $"<script src='https://wmr-cdn.example/js/debug.js?version={McuRouter.Config.PbxVersion}'></script>";
                output += $"<link rel='stylesheet' href='https://wmr-cdn.example/css/debug.css?version={McuRouter.Config.PbxVersion}' type='text/css' />";
                output += $"</head><body><div id='monitor'>{await RenderMonitorAsync()}</div></body></html>";
            }
            return new ContentResult () {
                Content = output,
                    ContentType = "text/html",
            };
        }

        /// <summary>
        /// Builds one header row from the object's property names in their order, HTML-encoding
        /// each name.
        /// </summary>
        private static string RenderHeaders(JObject jo) {
            string header="<tr>";
            foreach (var prop in jo) header+=$"<th>{WebUtility.HtmlEncode(prop.Key)}</th>";
            return header+"</tr>";
        }
        /// <summary>
        /// Builds one data row in the same property order as RenderHeaders. A nested object is
        /// taken as ready-made markup, so its "html" value is written unencoded, and a missing html
        /// gives an empty cell. Any other value is cast to string and HTML-encoded.
        /// </summary>
        private static string RenderData(JObject jo) {
            var output="<tr>";
            foreach (var prop in jo) {
                if(prop.Value is JObject) {
                    output+=$"<td>{((JObject)prop.Value)["html"]?.ToString()}</td>";
                } else {
                   output+=$"<td>{WebUtility.HtmlEncode((string)prop.Value)}</td>";             
                }
            }
            return output+"</tr>";            
        }

        /// <summary>
        /// Builds the monitor HTML with one section per state table that is not null. Each
        /// section's header row comes from its first rendered row, so later rows must carry the
        /// same properties in the same order, and an empty table gets no header row. Any exception
        /// is logged and the markup built so far is returned, so a failing section cuts off every
        /// section after it.
        /// </summary>
        private static async Task<string> RenderMonitorAsync() {
            string output = "<p class=\"datetime\">" + DateTime.UtcNow.ToString () + "</p>";
            string header="";
            try {
                if(McuRouter.SM.Mcus!=null) {
                    output += "<h3>Connected MCUs</h3>";
                    output += "<table class='mcutable'>";
                    foreach (var mcu in await McuRouter.SM.Mcus.GetAll ()) {
                        var jo =await mcu.ToJsonConvertibleAsync ();
                        // The cloud flag and the sanitized version are lifted out of the nested
                        // mcu object. That object and the score and timing fields are then
                        // removed, so the row holds only flat display values.
                        jo["cloud"] = jo["mcu"]["cloud"];
                        jo["version"] = McuRouter.Security.SanitizeParanoidString((string)jo["mcu"]["version"]);
                        // Δt is set empty first so the column exists even when the timestamp fails
                        // to parse.
                        jo["Δt"] = "";
                        jo.Remove("mcu");
                        jo.Remove("restarttime");
                        jo.Remove("updateinterval");
                        jo.Remove("sysmsg_enabled");
                        jo.Remove("score");
                        jo.Remove("scorenetwork");
                        jo.Remove("scoreparts");
                        jo.Remove("scorecpu");
                        // This is the age of the ts value in whole seconds; a ts 45 seconds old
                        // shows "45s". A parse failure is swallowed and leaves the empty value.
                        try {jo["Δt"]=Convert.ToInt32(DateTime.UtcNow.Subtract(McuRouter.CMUtils.MySqlToDateTime ((string)jo["ts"])).TotalSeconds).ToString()+"s";} catch {}
                        if(string.IsNullOrEmpty(header)) {
                            header = RenderHeaders(jo);
                            output+=header;
                        }
                        output+=RenderData(jo);
                    }
                    output += "</table>";
                }
                if(McuRouter.SM.Router!=null) {
                    output += "<h3>MCU Router Association</h3>";
                    output += "<table class='routertable'>";
                    // header is cleared for each section so every table gets its own header row.
                    header="";
                    foreach (var rt in await McuRouter.SM.Router.GetAll()) {
                        var jo =await rt.ToJsonConvertibleAsync ();
                        if(string.IsNullOrEmpty(header)) {
                            header = RenderHeaders(jo);
                            output+=header;
                        }
                        output+=RenderData(jo);
                    }
                    output += "</table>";
                }
                if(McuRouter.SM.Meetings != null) {
                    output += "<h3>Active Meetings</h3>";
                    output += "<table class='meetingtable'>";
                    header="";
                    foreach (var ms in await McuRouter.SM.Meetings.GetAll ()) {
                        var jo =await ms.ToJsonConvertibleAsync ();
                        jo.Remove("meeting");
                        jo.Remove("profile");
                        var participants="";
                        // parts is read as an object of participant objects. Each participant adds
                        // one line with encoded name and email, organizer and moderator flags, and
                        // seconds since joining.
                        foreach (var part in ((JObject)jo["parts"])) {
                            var pobj=((JObject)part.Value);
                            participants+= WebUtility.HtmlEncode((string)pobj["name"])+" &lt;"+WebUtility.HtmlEncode((string)pobj["email"])+"&gt;";
                            if((bool)pobj["organizer"]) participants+=" organizer";
                            if((bool)pobj["moderator"]) participants+=" moderator";
                            participants+=" Δt="+ Convert.ToInt32(DateTime.UtcNow.Subtract(McuRouter.CMUtils.MySqlToDateTime ((string)pobj["joindatetime"])).TotalSeconds).ToString()+"s<br/>";
                        }
                        jo["participants"]=participants;
                        // Duration is the number of seconds since start; a start 300 seconds ago
                        // gives "300s". A value that fails to parse here reaches the outer catch
                        // and ends rendering.
                        jo["duration"]=Convert.ToInt32(DateTime.UtcNow.Subtract(McuRouter.CMUtils.MySqlToDateTime ((string)jo["start"])).TotalSeconds).ToString()+"s";
                        jo.Remove("parts");
                        if(string.IsNullOrEmpty(header)) {
                            header = RenderHeaders(jo);
                            output+=header;
                        }
                        output+=RenderData(jo);
                    }
                    output += "</table>";
                }
                if(McuRouter.SM.McuOnBoardTable != null) {
                    // Both the banner's class and its text depend on McuOnBoardConfiguration, and
                    // only the value 1 counts as enabled.
                    output += $"<p class='{(McuRouter.Config.McuOnBoardConfiguration == 1 ? "onboardon" : "onboardoff")}'>{(McuRouter.Config.McuOnBoardConfiguration == 1 ? "OnBoard MCUs ENABLED (WEBMEETING_ONBOARD=1)" : "OnBoard MCUs disabled (WEBMEETING_ONBOARD=0)")}</p>";
                    output += "<h3>OnBoard MCUs</h3>";
                    output += "<table class='mcutable'>";
                    header = "";
                    foreach (var mcu in await McuRouter.SM.McuOnBoardTable.GetAll ()) {
                        var jo = await mcu.ToJsonConvertibleAsync ();
                        // Location, capacity, zone and secret fields are dropped from the
                        // displayed row.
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
                        // The delete column is a nested object, so RenderData writes its html
                        // unencoded: a link that carries the sanitized guid and the deletemcu
                        // class.
                        jo["delete"] = new JObject() {
                            {"html",$"<a href='#' guid='{McuRouter.Security.SanitizeParanoidString((string)jo["guid"])}' class='deletemcu'>&#x274C;</a>"},
                        };
                        if (string.IsNullOrEmpty (header)) {
                            header = RenderHeaders (jo);
                            output += header;
                        }
                        output += RenderData (jo);
                    }
                    output += "</table>";
                    output +="<button id='addmcu'>Add OnBoard MCU</button>";
                }
            }
            catch (Exception ex) {
                MyLog.Error (ex.Message);
            }
            return output;
        }
    }
}
