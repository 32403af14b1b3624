/*
 * Registers and removes self-hosted MCUs through the MCU router's /manager/onboardmcu endpoint and
 * keeps SM.McuOnBoardTable in step with it. Both calls identify the facility with the facility id
 * and API challenge from Config, and send the request through WmController.SendJsonHttpRequest. A
 * failed reply or any exception reaches callers as a new Exception carrying only the message text.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using WebMeetingBridge;
using WMClasses;
using Wm.PortalServer;

namespace McuRouter
{
    class OnBoardMcu
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        #region API Commands

        public static async Task<McuRow> CreateMcu()
        {
            // Creation works only when McuOnBoardConfiguration is exactly 1, and is refused once
            // the table already holds two or more rows.
            if (Config.McuOnBoardConfiguration != 1)
                throw new Exception("OnBoard Not Enabled");

            List<McuRow> mcuList = await SM.McuOnBoardTable.GetAll();
            if (mcuList != null && mcuList.Count > 1)
                throw new Exception("Maximum OnBoard MCUs reached");

            // The server OS is sent as the name of the enum member, and the same value is stored
            // on the new row.
            Uri url = new Uri("https://" + Config.McuRouterFqdn + "/manager/onboardmcu");
            Dictionary<string, string> postData = new Dictionary<string, string>()
            {
                ["facilityid"] = Config.PbxFacilityId,
                ["challenge"] = Config.ApiChallenge,   // This is sent in raw, not as input value, must not be pushed through "Security.SanitizeParanoidString"
                ["serverOs"] = Convert.ToString(OnBoardMcuServerOS.ServerOSUbuntu2404),
            };

            try
            {
                using (HttpClient handler = ApiRequestSender.GetClient(Config.HTTP_TIMEOUT))
                {
                    JHttpReply httpReply = await WmController.SendJsonHttpRequest(url, WmController.DefaultUserAgent(), postData, handler, HttpMethod.Post);
                    JOnBoardMcuReply onBoardMcuReply = new JOnBoardMcuReply(httpReply.Content);
                    if (onBoardMcuReply.Result)
                    {
                        // On success the row gets the FQDN the router assigned, an empty IP and
                        // port 443. It starts inactive, disabled, not cloud and with ServerStatus
                        // 0.
                        JObject jMcu = new JObject();
                        jMcu.Add("host", onBoardMcuReply.McuFqdn);
                        jMcu.Add("ip", "");
                        jMcu.Add("port", 443);

                        McuRow mr = new McuRow(jMcu);
                        mr.Active = false;
                        mr.Cloud = false;
                        mr.Enabled = false;
                        mr.Guid = onBoardMcuReply.Guid;
                        mr.ServerStatus = 0;
                        mr.TsCreated = DateTime.UtcNow;
                        // A shell command that downloads the setup script from the PBX URL for
                        // this Guid and sources it in the current shell.
                        mr.InstallScript = $"source <(curl -s {Portal.PbxUrl}webmeeting/onboard/{onBoardMcuReply.Guid})";
                        mr.ServerOS = OnBoardMcuServerOS.ServerOSUbuntu2404;
                        await SM.McuOnBoardTable.Set(onBoardMcuReply.McuFqdn, mr);
                        return mr;
                    }
                    else
                    {
                        MyLog.Warn("WMR Reply: {0}", onBoardMcuReply.Error);
                        throw new Exception(onBoardMcuReply.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the router's error text thrown above, is rethrown with
                // only its message.
                throw new Exception(ex.Message);
            }
        }

        internal static async Task<bool> Delete(string guid)
        {
            MyLog.Info("Sending DeleteMcu request to McuRouter " + Config.McuRouterFqdn);
            Uri url = new Uri("https://" + Config.McuRouterFqdn + "/manager/onboardmcu");

            Dictionary<string, string> postData = new Dictionary<string, string>()
            {
                ["facilityid"] = Config.PbxFacilityId,
                ["challenge"] = Config.ApiChallenge   // This is sent in raw, not as input value, must not be pushed through "Security.SanitizeParanoidString"
            };

            // The guid is sanitized once, and the same value is sent to the router and used for
            // the local lookup.
            string sanitizedGuid = Security.SanitizeParanoidString(guid, 0);
            postData["guid"] = sanitizedGuid;
            McuRow? mr = await SM.McuOnBoardTable.GetByGuid(sanitizedGuid);

            // An unknown guid throws before anything is sent to the router.
            if (mr != null)
            {
                try
                {
                    using (HttpClient handler = ApiRequestSender.GetClient(Config.HTTP_TIMEOUT))
                    {
                        JHttpReply httpReply = await WmController.SendJsonHttpRequest(url, WmController.DefaultUserAgent(), postData, handler, HttpMethod.Delete);
                        JReply onBoardMcuReply = new JReply(httpReply.Content);
                        // The local row is removed and the MCU manager refreshed before Result is
                        // checked, so the row is gone even when the router reports an error.
                        await SM.McuOnBoardTable.Remove(mr.McuHost);
                        await SM.McuManager.UpdateAsync();
                        if (onBoardMcuReply.Result)
                            return true;
                        else
                            throw new Exception(onBoardMcuReply.Error);
                    }
                }
                catch (Exception ex)
                {
                    MyLog.Warn(ex);
                    throw new Exception(ex.Message);
                }
            }
            else
                throw new Exception("OnBoard MCU not found");
        }

        #endregion //API Commands
    }
}
