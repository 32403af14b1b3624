/*
 * Handles a media server's request to start a browser call into a conference room. The session id
 * is resolved to a running meeting, the meeting is reloaded from the database, and an SDP offer is
 * forwarded through Config.MyPhoneConnector. On success, the returned call id is recorded in
 * PhoneCallTable together with the session, meeting, SDP transaction id and the original request.
 * Any failure is logged and answered to the MCU with an error reply whose text starts with
 * "Request failed".
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ProtoBuf;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class ReceiveStartCallRequest
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task Create(JObject jo, Mcu mcu)
        {
            try
            {
                // A missing details object or field makes a cast or indexer throw, which lands in
                // the general catch and produces an error reply.
                var jpar = jo["details"] as JObject;
                var sessionId = (string)jpar["sessionid"];
                var sdpTransactionId = (int)jpar["sdp_transaction_id"];
                var displayName = (string)jpar["displayname"];
                var sdp = (string)jpar["sdp"];

                var md = await SM.Meetings.Get(sessionId);
                if (md == null)
                {
                    throw new Exception("This meeting is not running.");
                }
                // The running meeting only carries the id, so the stored record is loaded to get
                // the ConferencePin used in the destination number.
                var meeting = await Meeting.LoadFromMeetingId(md.Meeting.MeetingId);
                if (meeting == null) // deleted from database
                {
                    throw new Exception("This meeting has been deleted.");
                }
                var reqSdpExchange = new RequestWebRTCChangeSDPState()
                {
                    Id = 0, //Id used for generating CallIndication on OpenTap, not needed here.
                    destination_number = Config.DialCodeConfGateway + meeting.ConferencePin,
                    CallerDisplayName = displayName,
                    CallerID = md.Meeting.MeetingId,
                    transactionId = sdpTransactionId,
                    sdp = sdp,
                    sdpType = WebRTCEndpointSDPState.WRTCOffer
                };
                MyLog.Info("RequestWebRTCChangeSDPState Id={0} CallerDisplayName={1} CallerId={2} DestinationNumber={3} TransactionId={4} SdpType={5} SDP={6}",
                    reqSdpExchange.Id,
                    reqSdpExchange.CallerDisplayName,
                    reqSdpExchange.CallerID,
                    reqSdpExchange.destination_number,
                    reqSdpExchange.transactionId,
                    reqSdpExchange.sdpType.ToString(),
                    reqSdpExchange.sdp
                    );
                var replyProto = await Config.MyPhoneConnector.Send(reqSdpExchange);
                // A reply of any other message type makes this cast throw, and the MCU is told the
                // request failed.
                var reply = (ResponseWebRTCChangeSDPState)replyProto;
                MyLog.Info("ResponseWebRTCChangeSDPState Reply CallId={0} Message={1} Success={2}", reply.CallId, reply.Message, reply.Success);
                if (reply.Success != true)
                    throw new Exception(reply.Message);
                MyLog.Debug("SetSession {0} {1}", reply.CallId, sessionId);
                // On success nothing is sent back to the MCU here; only the call-to-session record
                // is written, keyed by the numeric call id.
                await PhoneCallTable.SetSession((int)reply.CallId, sessionId, meeting.MeetingId, sdpTransactionId, jo);
                MyLog.Debug("Done SetSession {0} {1}", reply.CallId, sessionId);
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
                await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Request failed: " + exc.Message, null));
            }
        }
    }
}
