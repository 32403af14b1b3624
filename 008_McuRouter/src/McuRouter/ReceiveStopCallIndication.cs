/*
 * Handles an MCU's notice that a browser call has ended. After confirming that the session belongs
 * to a running meeting that still exists in the database, it asks PhoneCallTable to stop the call
 * by call id and SDP transaction id. Success is acknowledged; any failure, including a stop reply
 * without success, is answered with an ack whose error text starts with "Request failed".
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class ReceiveStopCallIndication
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task CreateAsync(JObject jo, Mcu mcu)
        {
            try
            {
                var jpar = jo["details"] as JObject;
                var sessionId = (string)jpar["sessionid"];
                var sdpTransactionId = (int)jpar["sdp_transaction_id"];
                var callId = (int)jpar["callid"];

                var md = await SM.Meetings.Get(sessionId);
                if (md == null)
                {
                    throw new Exception("This meeting is not running.");
                }
                // The loaded meeting serves only as an existence check; StopCall takes the call id
                // and transaction id straight from the request.
                var meeting = await Meeting.LoadFromMeetingId(md.Meeting.MeetingId);
                if (meeting == null) // deleted from database
                {
                    throw new Exception("This meeting has been deleted.");
                }
                var reply= await PhoneCallTable.StopCall(callId, sdpTransactionId);
                MyLog.Info(reply);
                if (reply.Success == true)
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo));
                else
                    throw new Exception(reply.Message);

            }
            catch (OperationCanceledException)
            {
                // just leave
                return; //exit out of task         
            }
            catch (Exception exc)
            {
                MyLog.Error(exc.Message);
                MyLog.Error(jo.ToString(Formatting.None));
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Request failed: " + exc.Message));
            }
        }
    }
}
