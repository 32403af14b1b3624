/*
 * Keeps an in-memory table of phone calls keyed by call id and drives media negotiation between
 * the phone server and meeting sessions. Init replaces the whole table from an endpoint snapshot,
 * Update applies change notices, and SetSession attaches a meeting session, meeting id,
 * negotiation transaction id and the original request to a call. When a notice reports WRTCAnswerProvided,
 * the phone server's SDP is stored and a state change is requested; when it reports WRTCConfirmed,
 * that stored SDP goes back to the meeting session as the reply to its saved request. A delete
 * removes the row and tells the session the call stopped. One semaphore serializes every table
 * access.
 */
using Newtonsoft.Json.Linq;
using MyPhone.Notifications;
using NLog;
using static McuRouter.SM;

namespace McuRouter
{
    public static class PhoneCallTable
    {
        /// <summary>
        /// Used as an async lock with one slot: every read and write of storage happens between
        /// WaitAsync and Release, and Release sits in finally so a failed step cannot leave the
        /// table locked.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by the call's Id value; each row holds the latest WebRTCCall data together with
        /// the meeting link that SetSession sets.
        /// </summary>
        private static readonly Dictionary<int, PhoneCallRow> storage = new Dictionary<int, PhoneCallRow>();

        /// <summary>
        /// Discards all rows and rebuilds them from the snapshot, so calls missing from ep.Items
        /// are forgotten, including any session data SetSession had attached. An exception stops
        /// the rebuild part way and is only logged, leaving the rows added before it.
        /// </summary>
        public static async Task Init(MyWebRTCEndpoint ep)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                storage.Clear();
                foreach (var c in ep.Items)
                {
                    if (c.Id == null)
                    {
                        MyLog.Warn("Received null WebRTCCall.Id");
                        continue;
                    }
                    var w = new PhoneCallRow(c);
                    storage[c.Id.Value] = w;
                }
            }
            catch (Exception e)
            {
                MyLog.Error("Init: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            await SaveToFile();
        }
        /// <summary>
        /// Applies a batch of notices under one hold of the lock, including the awaited sends to
        /// the phone server and to sessions, so Get, SetSession and other callers wait until the
        /// whole batch is done. An exception on one item ends the batch and later items are not
        /// applied.
        /// </summary>
        public static async Task Update(MyWebRTCEndpoint ep)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (WebRTCCall c in ep.Items)
                {
                    // Rows are keyed by Id, so an item without one cannot be matched and is
                    // skipped.
                    if (c.Id == null)
                    {
                        MyLog.Warn("Received null WebRTCCall.Id");
                        continue;
                    }

                    MyLog.Debug(AsJson(c));

                    PhoneCallRow phoneCall;
                    switch (c.Action)
                    {
                        // A full update replaces the stored WebRTCCall object but keeps the
                        // session, meeting, transaction and request data already on an existing
                        // row.
                        case ActionType.FullUpdate:
                            if (storage.TryGetValue(c.Id.Value, out phoneCall))
                            {
                                phoneCall.WebRTCCall = c;
                            }
                            else
                            {
                                storage[c.Id.Value] = new PhoneCallRow(c);
                            }
                            break;

                        // Partial update: each field below is copied only when the notice carries
                        // a non-null value, so null means unchanged. For example, a notice with
                        // only holdState set leaves sdp, the party number and transactionId as
                        // they were.
                        case ActionType.Updated:
                            phoneCall = null;
                            if (!storage.TryGetValue(c.Id.Value, out phoneCall))
                            {
                                MyLog.Warn("Update on non existent row: {0}", c.Id);
                                // This fallback row is never added to storage, so anything written
                                // to it is dropped after this item.
                                phoneCall = new PhoneCallRow();
                            }

                            MyLog.Debug(AsJson(phoneCall));

                            if (c.holdState != null && phoneCall.WebRTCCall.holdState != c.holdState)
                            {
                                phoneCall.WebRTCCall.holdState = c.holdState;
                            }
                            if (c.other_party_displayname != null &&
                                phoneCall.WebRTCCall.other_party_displayname != c.other_party_displayname)
                            {
                                phoneCall.WebRTCCall.other_party_displayname = c.other_party_displayname;
                            }
                            if (c.other_party_number != null &&
                                phoneCall.WebRTCCall.other_party_number != c.other_party_number)
                            {
                                phoneCall.WebRTCCall.other_party_number = c.other_party_number;
                            }
                            if (c.sdp != null &&
                                phoneCall.WebRTCCall.sdp != c.sdp)
                            {
                                phoneCall.WebRTCCall.sdp = c.sdp;
                            }
                            if (c.sdpType != null &&
                                phoneCall.WebRTCCall.sdpType != c.sdpType)
                            {
                                phoneCall.WebRTCCall.sdpType = c.sdpType;
                            }
                            if (c.SIPDialogID != null &&
                                phoneCall.WebRTCCall.SIPDialogID != c.SIPDialogID)
                            {
                                phoneCall.WebRTCCall.SIPDialogID = c.SIPDialogID;
                            }
                            if (c.transactionId != null &&
                                phoneCall.WebRTCCall.transactionId != c.transactionId)
                            {
                                phoneCall.WebRTCCall.transactionId = c.transactionId;
                            }

                            // Branches on the sdpType carried by this notice, not the stored one;
                            // a notice without sdpType matches no case and triggers nothing.
                            // The states are the protocol's: the phone system's answer comes as
                            // WRTCAnswerProvided, the confirmation asked for comes back as
                            // WRTCConfirmed; the others need nothing here.
                            switch (c.sdpType)
                            {
                                case WebRTCEndpointSDPState.WRTCTerminate:
                                case WebRTCEndpointSDPState.WRTCReject:
                                case WebRTCEndpointSDPState.WRTCProcessingOffer:
                                case WebRTCEndpointSDPState.WRTCOffer:
                                case WebRTCEndpointSDPState.WRTCConfirm:
                                case WebRTCEndpointSDPState.WRTCPreparingOffer:
                                case WebRTCEndpointSDPState.WRTCAnswer:
                                    break;

                                // The phone server has produced its SDP: it is kept as PbxSdp for
                                // the later reply to the session, and the server is asked to confirm
                                // the answer (WRTCConfirm) using the stored call id and the
                                // transaction id that SetSession wrote into WebRTCCall.
                                case WebRTCEndpointSDPState.WRTCAnswerProvided:
                                    if (c.sdp != null)
                                    {
                                        phoneCall.PbxSdp = c.sdp;
                                        var req = new RequestWebRTCChangeSDPState
                                        {
                                            Id = phoneCall.WebRTCCall.Id,
                                            transactionId = phoneCall.WebRTCCall.transactionId,
                                            sdpType = WebRTCEndpointSDPState.WRTCConfirm
                                        };
                                        await Config.MyPhoneConnector.Send(req);
                                    }
                                    break;
                                // Replies to the request saved by SetSession with the stored
                                // PbxSdp plus session, meeting, transaction and call ids. If
                                // Meetings.Get finds no session, an error reply with the text
                                // "SessionId Not Found" goes to the same session id instead.
                                // Failures here are logged at debug level and do not end the
                                // batch.
                                case WebRTCEndpointSDPState.WRTCConfirmed:
                                    try
                                    {
                                        if (await Meetings.Get(phoneCall.SessionId) != null)
                                        {
                                            string sessionId = phoneCall.SessionId;
                                            var replyObj = phoneCall.Request;
                                            string answer = "";
                                            JObject replyJson = new()
                                        {
                                            { "sessionid", phoneCall.SessionId },
                                            { "meetingid", phoneCall.MeetingId },
                                            { "sdp_transaction_id", phoneCall.TransactionId },
                                            { "callid", phoneCall.WebRTCCall.Id },
                                            { "sdp", phoneCall.PbxSdp },
                                        };
                                            await Mcu.SendToSession(sessionId, RemoteServiceReply.CreateResponse(replyObj, answer, replyJson));
                                        }
                                        else
                                        {
                                            await Mcu.SendToSession(phoneCall.SessionId, RemoteServiceReply.CreateResponse(phoneCall.Request, "SessionId Not Found", null));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        MyLog.Debug(e.Message);
                                    }
                                    break;
                            }
                            break;

                        // The row is removed before the session is notified, so the call leaves
                        // the table even when the notice cannot be sent; a session that
                        // Meetings.Get does not find gets no notice.
                        case ActionType.Deleted:
                            if (storage.TryGetValue(c.Id.Value, out phoneCall))
                            {
                                storage.Remove(c.Id.Value);

                                try
                                {
                                    if (await Meetings.Get(phoneCall.SessionId) != null)
                                    {
                                        string sessionId = phoneCall.SessionId;
                                        var req = await RemoteServiceRequest.CreateStopCallIndication(
                                            phoneCall.SessionId,
                                            phoneCall.MeetingId,
                                            phoneCall.TransactionId,
                                            phoneCall.WebRTCCall.Id.Value
                                        );
                                        await Mcu.SendToSession(sessionId, req);
                                    }
                                }
                                catch (Exception e)
                                {
                                    MyLog.Debug(e.Message);
                                }
                            }
                            else
                            {
                                MyLog.Warn("Delete on non existent row: {0}", c.Id);
                            }
                            break;

                        default:
                            MyLog.Warn("Unhandled Action: {0}", c.Action.ToString());
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                MyLog.Error("Update: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            await SaveToFile();
        }

        /// <summary>
        /// Returns the row for the call id, or null when the id is absent or the lookup throws.
        /// </summary>
        public static async Task<PhoneCallRow> Get(int id)
        {
            PhoneCallRow item = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                storage.TryGetValue(id, out item);
            }
            catch (Exception e)
            {
                MyLog.Error("Get: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return item;
        }
        /// <summary>
        /// Scans the rows and returns the first whose SessionId matches; with no match
        /// FirstOrDefault yields a default pair whose Value is null. Dictionary order is not
        /// defined, so when several calls share a session, which row is returned is not defined
        /// either.
        /// </summary>
        public static async Task<PhoneCallRow> GetBySessionId(string sessionId)
        {
            PhoneCallRow item = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                item = storage.Where(x => x.Value.SessionId == sessionId).FirstOrDefault().Value;
            }
            catch (Exception e)
            {
                MyLog.Error("GetBySessionId: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return item;
        }
        /// <summary>
        /// Links a call to a meeting session before negotiation. An existing row keeps its
        /// WebRTCCall data; otherwise a new row is built from the ids and the request alone.
        /// </summary>
        public static async Task SetSession(int callId, string sessionId, string meetingId, int sdpTransactionId, JObject jo)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                PhoneCallRow phoneCall;
                if (storage.TryGetValue(callId, out phoneCall))
                {
                    phoneCall.MeetingId = meetingId;
                    phoneCall.SessionId = sessionId;
                    phoneCall.TransactionId = sdpTransactionId;
                    phoneCall.Request = jo;
                    // Clears SDP left from an earlier negotiation so the next WRTCConfirmed reply does
                    // not carry it.
                    phoneCall.PbxSdp = null;
                    // Keeps the call's transactionId equal to the session's, because the
                    // AnswerSent request reads it from WebRTCCall.
                    phoneCall.WebRTCCall.transactionId = sdpTransactionId;
                }
                else
                {
                    storage[callId] = new PhoneCallRow(callId, sessionId, meetingId, sdpTransactionId, jo);
                }

            }
            catch (Exception e)
            {
                MyLog.Error("SetSession: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            await SaveToFile();
        }

        /// <summary>
        /// Asks the phone server to set the call's SDP state to WRTCTerminate (drop it) without reading or
        /// changing the table; the direct cast throws InvalidCastException if the connector returns
        /// another type.
        /// </summary>
        public static async Task<ResponseWebRTCChangeSDPState> StopCall(int callId, int sdpTransactionId)
        {
            var req = new RequestWebRTCChangeSDPState
            {
                Id = callId,
                transactionId = sdpTransactionId,
                sdpType = WebRTCEndpointSDPState.WRTCTerminate
            };
            return (ResponseWebRTCChangeSDPState)await Config.MyPhoneConnector.Send(req);
        }

        /// <summary>
        /// Completes at once without writing anything; Init, Update and SetSession await it only
        /// after releasing the lock.
        /// </summary>
        public static Task SaveToFile()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Builds the JSON used for debug logging in Update, with the call data nested under
        /// webrtccall.
        /// </summary>
        public static JObject AsJson(PhoneCallRow m)
        {
            return new JObject
            {
                ["sessionid"] = m.SessionId,
                ["meetingid"] = m.MeetingId,
                ["pbxsdp"] = m.PbxSdp,
                ["transactionid"] = m.TransactionId,
                ["webrtccall"] = AsJson(m.WebRTCCall)
            };
        }

        /// <summary>
        /// Enum fields are written as their names and nulls stay null, so a log line shows which
        /// optional fields a notice carried.
        /// </summary>
        public static JObject AsJson(WebRTCCall m)
        {
            return new JObject
            {
                ["action"] = m.Action == null ? null : m.Action.ToString(),
                ["holdstate"] = m.holdState == null ? null : m.holdState.ToString(),
                ["id"] = m.Id,
                ["other_party_displayname"] = m.other_party_displayname,
                ["other_party_number"] = m.other_party_number,
                ["sdp"] = m.sdp,
                ["sdpType"] = m.sdpType == null ? null : m.sdpType.ToString(),
                ["transactionId"] = m.transactionId
            };
        }
    }
}
