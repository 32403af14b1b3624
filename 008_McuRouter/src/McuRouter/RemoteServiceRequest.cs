/*
 * Builds the outgoing JSON control messages for media servers, storage, document converters and
 * the MCU manager. Every factory method creates a fresh JObject with the same envelope: a
 * notification name, an action of request or indication, and an id obtained by awaiting
 * MsgIdCounter.GetNextId. Most methods also add a details object. Callers build a message and send
 * it themselves, and the class keeps no state of its own, so the counter that hands out ids is the
 * only thing shared between calls. The audio conference methods also derive a per-participant key
 * from the open link key, the participant id and the ends of the meeting and session ids.
 */
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class RemoteServiceRequest
    {
        public static async Task<JObject> CreateMcuStart(Mcu mcu)
        {
            JObject request = new JObject();
            request.Add("notification", "start");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            // The details come from mcu.ToJsonMcuStart, so Mcu defines the start payload for a
            // media server, not this method.
            request.Add("details", mcu.ToJsonMcuStart());

            return request;
        }

        public static async Task<JObject> CreateCloseAll(Mcu mcu)
        {
            JObject request = new JObject();
            request.Add("notification", "closeall");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // The fqdn value is a one-element array holding Portal.PbxFqdn, read at call time;
            // CreateCloseAllIndicationAsync builds the same shape from a name the caller passes
            // in.
            request.Add("details", new JObject { { "fqdn", new JArray { Portal.PbxFqdn } } });

            return request;
        }

        public static async Task<JObject> CreateSystemMessageIndication(JObject jk)
        {
            JObject request = new JObject();
            request.Add("notification", "systemmessage");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // content starts as an empty array, so the message always carries it even when jk has
            // no content property.
            request.Add("details", new JObject
            {
                { "content", new JArray { } }
            });
            // Each optional field is copied only when jk has that property, so absent fields stay
            // out of details; if a present value can't be converted to the cast type, the cast
            // throws and no message is returned.
            if (jk.Property("messageid") != null)
            {
                request["details"]["messageid"] = (int)jk["messageid"];
            }
            if (jk.Property("level") != null)
            {
                request["details"]["level"] = (string)jk["level"];
            }
            if (jk.Property("title") != null)
            {
                request["details"]["title"] = (string)jk["title"];
            }
            if (jk.Property("canclose") != null)
            {
                request["details"]["canclose"] = (bool)jk["canclose"];
            }
            if (jk.Property("timeout") != null)
            {
                request["details"]["timeout"] = (int)jk["timeout"];
            }
            if (jk.Property("content") != null)
            {
                // A content property replaces the default empty array and must be a JSON array, or
                // the cast throws InvalidCastException.
                request["details"]["content"] = (JArray)jk["content"];
            }

            return request;
        }

        public static async Task<JObject> CreateStorageStart(Storage storage)
        {
            JObject request = new JObject();
            request.Add("notification", "start");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            // Storage and converter start requests carry the same details: the cluster manager
            // name taken from Portal.PbxFqdn.
            request.Add("details", new JObject { { "clustermanager", Portal.PbxFqdn } });

            return request;
        }

        public static async Task<JObject> CreateConverterStart(Converter converter)
        {
            JObject request = new JObject();
            request.Add("notification", "start");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject { { "clustermanager", Portal.PbxFqdn } });

            return request;
        }

        public static async Task<JObject> CreateConversionRequestAsync(JObject details)
        {
            JObject request = new JObject();
            request.Add("notification", "conversion");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            // The caller's details object becomes the message's details, so its contents define
            // the conversion job; the pdfconversion request below has the same shape.
            request.Add("details", details);

            return request;
        }

        internal static async Task<JObject> CreateQuitMeetingIndication(string destination, string meetingId)
        {
            JObject request = new JObject();
            request.Add("notification", "quitmeeting");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // Here destination is a plain string, while the document and meeting delete
            // indications wrap it in a one-element array.
            request.Add("details", new JObject { { "destination", destination }, { "meetingid", meetingId } });

            return request;
        }

        public static async Task<JObject> CreatePdfConversionRequestAsync(JObject details)
        {
            JObject request = new JObject();
            request.Add("notification", "pdfconversion");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", details);

            return request;
        }

        public static async Task<JObject> CreateKickIndication(JObject jk)
        {
            JObject request = new JObject();
            request.Add("notification", "kick");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // Only meetingid and key are taken from jk; a missing one casts to null and is written
            // as a JSON null.
            request.Add("details", new JObject { { "meetingid", (string)jk["meetingid"] }, { "key", (string)jk["key"] } });

            return request;
        }

        public static async Task<JObject> CreateCloseIndicationAsync(JArray ja)
        {
            JObject request = new JObject();
            request.Add("notification", "close");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // ja is sent unchanged as the meetings list, so the caller sets the format of its
            // elements.
            request.Add("details", new JObject { { "meetings", ja } });

            return request;
        }

        public static async Task<JObject> CreateStopAudioConferenceIndication(string sessionId, string meetingId)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "stopaudioconf");
            request.Add("id", await MsgIdCounter.GetNextId());
            // Start and stop audio conference indications identify the conference by sessionid and
            // meetingid only.
            request.Add("details", new JObject { { "sessionid", sessionId }, { "meetingid", meetingId } });

            return request;
        }

        public static async Task<JObject> CreateStartAudioConferenceIndication(string sessionId, string meetingId)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "startaudioconf");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject { { "sessionid", sessionId }, { "meetingid", meetingId } });

            return request;
        }

        /// <summary>
        /// Joins a participant to an audio conference. The key is openLinkKey, then _p and the
        /// participant id, a dash, the last four characters of meetingId and the last four of
        /// sessionId; for example, openLinkKey abc, id 7, meetingId m-123456 and sessionId
        /// s-9876543 give abc_p7-34566543. Both ids must be at least four characters long, or
        /// Substring throws ArgumentOutOfRangeException and the call fails. The quit and mute
        /// indications derive the key the same way, so the same inputs give the same key in all
        /// three messages.
        /// </summary>
        public static async Task<JObject> CreateJoinAudioConferenceIndication(int id,
                                                                              string number,
                                                                              string displayName,
                                                                              string sessionId,
                                                                              string meetingId,
                                                                              string openLinkKey,
                                                                              bool muted)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "joinaudioconf");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject
            {
                { "sessionid", sessionId },
                { "meetingid", meetingId },
                { "muted", muted },
                { "key", $"{openLinkKey}_p{id}-{meetingId.Substring(meetingId.Length-4,4)}{sessionId.Substring(sessionId.Length-4,4)}" },
                { "number", number },
                { "displayname", displayName }
            });

            return request;
        }

        public static async Task<JObject> CreateQuitAudioConferenceIndication(int id,
                                                                              string number,
                                                                              string sessionId,
                                                                              string meetingId,
                                                                              string openLinkKey)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "quitaudioconf");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject
            {
                { "sessionid", sessionId },
                { "meetingid", meetingId },
                { "number", number },
                { "key", $"{openLinkKey}_p{id}-{meetingId.Substring(meetingId.Length-4,4)}{sessionId.Substring(sessionId.Length-4,4)}" },
             });

            return request;
        }

        public static async Task<JObject> CreateMutedConferenceIndication(int id,
                                                                          string sessionId,
                                                                          string meetingId,
                                                                          string openLinkKey,
                                                                          bool muted)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "muteaudioconf");
            request.Add("id", await MsgIdCounter.GetNextId());
            // A mute change carries the new muted flag along with the derived key, so the
            // participant is identified by key rather than by number.
            request.Add("details", new JObject
            {
                { "sessionid", sessionId },
                { "meetingid", meetingId },
                { "muted", muted },
                { "key", $"{openLinkKey}_p{id}-{meetingId.Substring(meetingId.Length-4,4)}{sessionId.Substring(sessionId.Length-4,4)}" },
             });

            return request;
        }

        public static async Task<JObject> CreateStopCallIndication(string sessionId, string meetingId, int transactionId, int id)
        {
            JObject request = new JObject();
            request.Add("action", "indication");
            request.Add("notification", "stopcall");
            request.Add("id", await MsgIdCounter.GetNextId());
            // The id parameter goes out as callid and transactionId as sdp_transaction_id; the
            // envelope's own id is still the counter value.
            request.Add("details", new JObject { { "sessionid", sessionId }, { "meetingid", meetingId }, { "sdp_transaction_id", transactionId }, { "callid", id } });

            return request;
        }

        /// <summary>
        /// Unlike the other builders, this message has no details property, only notification,
        /// action and id.
        /// </summary>
        public static async Task<JObject> CreateConverterUpdateIndication()
        {
            JObject request = new JObject();
            request.Add("notification", "update");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());

            return request;
        }

        public static async Task<JObject> CreateDocumentDeleteIndication(string destination, string meetingId)
        {
            JObject request = new JObject();
            request.Add("notification", "documentdelete");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // destination is wrapped in a one-element array; the meeting delete indication below
            // uses the same details shape.
            request.Add("details", new JObject { { "destination", new JArray { destination } }, { "meetingid", meetingId } });

            return request;
        }

        public static async Task<JObject> CreateMeetingDeleteIndication(string destination, string meetingId)
        {
            JObject request = new JObject();
            request.Add("notification", "meetingdelete");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject { { "destination", new JArray { destination } }, { "meetingid", meetingId } });

            return request;
        }

        public static async Task<JObject> CreateAllocateMeetingAsync(JObject details)
        {
            JObject request = new JObject();
            request.Add("notification", "allocatemeeting");
            request.Add("action", "request");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", details);

            return request;
        }

        public static async Task<JObject> CreateOnBoardMcuUpdate(JObject details)
        {
            JObject request = new JObject();
            request.Add("notification", "mcumanager");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            // The MCU manager update carries the caller's details as its payload under the
            // mcumanager notification.
            request.Add("details", details);

            return request;
        }

        public static async Task<JObject> CreateCloseAllIndicationAsync(string pbxFqdn)
        {
            JObject request = new JObject();
            request.Add("notification", "closeall");
            request.Add("action", "indication");
            request.Add("id", await MsgIdCounter.GetNextId());
            request.Add("details", new JObject { { "fqdn", new JArray { pbxFqdn } } });

            return request;
        }
    }
}
