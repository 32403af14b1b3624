/*
 * Handles client requests that open a private web-meeting room from a stored scheduled meeting,
 * record meeting-bridge errors as system log events, and pass browser-calling endpoint requests on
 * to the WebRTC factory. The private-room handler reads the scheduled-meeting row. It then either
 * reuses a room the client already holds or writes a new one-hour room row. After that it mails an
 * invitation in the background and sends the organizer a system chat message with a join link. The
 * chat helper resolves queues to their member extensions, posts the message as the first
 * conference-place extension and pushes it to every logged-in client of the target. Calendar
 * templates and the placeholder resolver supply text for invitation and cancellation mail built
 * elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LoggerNet;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common {

    internal static partial class ClientManager {

        internal partial class ServerMessageProcessor
            : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs> {
            /// <summary>
            /// Completed task holding the no-such-request acknowledgement, created once so it can
            /// be returned without allocating a new task each time.
            /// </summary>
            private static readonly Task<IExtensible> nullTask =
                Task.FromResult<IExtensible>(Acknowledges.NoSuchRequest);

            /// <summary>
            /// Static, so a single cache is shared by every processor instance for the life of the
            /// process.
            /// </summary>
            private static readonly MemoryCache _crmContactCache = new(new MemoryCacheOptions());

            /// <summary>
            /// An entry expires after 10 minutes without being read. RemovedCrmCallback runs after
            /// any eviction, whether by expiry, explicit removal or replacement.
            /// </summary>
            private static readonly MemoryCacheEntryOptions _crmContactCacheOptions =
            new MemoryCacheEntryOptions()
                .SetSlidingExpiration(TimeSpan.FromMinutes(10))
                .RegisterPostEvictionCallback(RemovedCrmCallback);

            /// <summary>
            /// iCalendar header where {0} fills the METHOD line. Every line ends in CRLF as
            /// iCalendar requires. CompositeFormat parses the template once, so later string.Format
            /// calls skip re-parsing.
            /// </summary>
            private static readonly CompositeFormat UpdateHeader = CompositeFormat.Parse(
                "BEGIN:VCALENDAR\r\n" +
                "PRODID:-//nimbus.example//Nimbus ConferencePlace v.16//EN\r\n" +
                "METHOD:{0}\r\n" +
                "VERSION:2.0\r\n" +
                "BEGIN:VEVENT\r\n");
            /// <summary>
            /// Organizer line; {0} is the organizer's mail address.
            /// </summary>
            private static readonly CompositeFormat OrganizerFormat = CompositeFormat.Parse("ORGANIZER:MAILTO:{0}\r\n");
            /// <summary>
            /// Argument 0 is never referenced, so callers pass at least four arguments: the name at
            /// 1, the mail address at 2 and an optional parameter prefix at 3. Because {3} sits
            /// directly before CN=, a non-empty prefix must end with its own semicolon.
            /// </summary>
            private static readonly CompositeFormat OrganizerAttendee = CompositeFormat.Parse("ATTENDEE;ROLE=CHAIR;{3}CN=\"{1}\":MAILTO:{2}\r\n");
            /// <summary>
            /// Same layout as OrganizerAttendee but starting at index 0: name, mail address, then a
            /// prefix that must end in a semicolon when present.
            /// </summary>
            private static readonly CompositeFormat AttendeeFormat = CompositeFormat.Parse("ATTENDEE;ROLE=REQ-PARTICIPANT;{2}CN=\"{0}\":MAILTO:{1}\r\n");
            /// <summary>
            /// Needs nine arguments, 0 to 8. The date patterns write a literal Z, so the three
            /// DateTime values must already be UTC, or every calendar shows them shifted by the
            /// local offset. The number {4} and PIN {8} appear both in LOCATION and in the alarm,
            /// which fires 15 minutes before DTSTART.
            /// </summary>
            private static readonly CompositeFormat UpdateFooter = CompositeFormat.Parse(
                "DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "CLASS:PUBLIC\r\n" +
                "SUMMARY:Nimbus Conference: {3}\r\n" +
                "LOCATION:Conference Number: {4} with PIN:{8}\r\n" +
                "DESCRIPTION:{5}\r\n" +
                "UID:{6}\r\n" +
                "SEQUENCE:{7}\r\n" +
                "STATUS:CONFIRMED\r\n" +
                "BEGIN:VALARM\r\n" +
                "ACTION:DISPLAY\r\n" +
                "DESCRIPTION:Reminder to the Nimbus Phone System Conference under {4} with PIN:{8}\r\n" +
                "TRIGGER;RELATED=START:-PT00H15M00S\r\n" +
                "END:VALARM\r\n" +
                "END:VEVENT\r\n" +
                "END:VCALENDAR\r\n");
            /// <summary>
            /// Cancellation organizer line, identical in text to OrganizerFormat.
            /// </summary>
            private static readonly CompositeFormat CancelOrganizerFormat = CompositeFormat.Parse("ORGANIZER:MAILTO:{0}\r\n");
            /// <summary>
            /// Marks each attendee as declined; takes the name at 0 and the mail address at 1.
            /// </summary>
            private static readonly CompositeFormat CancelAttendeeFormat = CompositeFormat.Parse("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=DECLINED;CN=\"{0}\":MAILTO:{1}\r\n");
            /// <summary>
            /// Takes the same nine arguments as UpdateFooter, but drops CLASS and the alarm and
            /// sets STATUS:CANCELLED.
            /// </summary>
            private static readonly CompositeFormat CancelFooterAll = CompositeFormat.Parse(
                "DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "SUMMARY:Nimbus Conference: {3}\r\n" +
                "LOCATION:Conference Number: {4} with PIN:{8}\r\n" +
                "DESCRIPTION:{5}\r\n" +
                "UID:{6}\r\n" +
                "SEQUENCE:{7}\r\n" +
                "STATUS:CANCELLED\r\n" +
                "END:VEVENT\r\n" +
                "END:VCALENDAR\r\n");
            /// <summary>
            /// Differs from CancelFooterAll only in leaving out the STATUS line.
            /// </summary>
            private static readonly CompositeFormat CancelFooter = CompositeFormat.Parse(
                "DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "DTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\n" +
                "SUMMARY:Nimbus Conference: {3}\r\n" +
                "LOCATION:Conference Number: {4} with PIN:{8}\r\n" +
                "DESCRIPTION:{5}\r\n" +
                "UID:{6}\r\n" +
                "SEQUENCE:{7}\r\n" +
                "END:VEVENT\r\n" +
                "END:VCALENDAR\r\n");

            /// <summary>
            /// Returns a link to a private room for a stored scheduled meeting and tells the
            /// organizer by system chat that a participant is waiting. Any exception thrown after
            /// the field checks is logged and turned into an exception acknowledgement rather than
            /// propagated.
            /// </summary>
            public async Task<IExtensible> processRequestWebMeetingPrivateRoomCallback(
                MyPhone.Notifications.RequestWebMeetingPrivateRoom message,
                CallbackArgs args) {
                // On a validation failure, the acknowledgement produced by IsRequestValid is
                // returned unchanged.
                if (!IsRequestValid(args, message, out var validResponse)) {
                    return validResponse;
                }

                // The row id is nullable in the message, so its absence is checked before .Value
                // is read.
                if (!message.MeetingRowId.HasValue) {
                    return Acknowledges.RequiredFieldIsEmpty("MeetingRowId must be specified", nameof(message.MeetingRowId));
                }

                var id = message.MeetingRowId.Value;

                try {
                    string participantKey = null;
                    Wm.PortalServer.MeetingObj meetingPrivateRoom;
                    // The scheduled-meeting row is disposed at the end of this block, so every
                    // read from it and the new row's write happen inside.
                    using (var theStat = SOLLAVEX.Configuration.PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", id)) {
                        if (theStat == null)
                            return Acknowledges.WebMeetingNotFound(id);

                        // The stored meeting is kept serialized in pv_meeting_objects. A row whose
                        // blob does not deserialize is answered the same way as a missing row.
                        var theMeeting = Deserialize(theStat["pv_meeting_objects"]);
                        if (theMeeting == null) {
                            return Acknowledges.WebMeetingNotFound(id);
                        }

                        // Both organizer fields feed later steps: the extension addresses the chat
                        // and the new row's target, and the mail address seeds the participant
                        // key. They are therefore checked before either branch runs.
                        if (theMeeting.Organizer?.Extension == null || theMeeting.Organizer.Email == null) {
                            return Acknowledges.WebMeetingInvalidOrganizer;
                        }

                        // When both values are present, the client already holds a room. Only the
                        // invite and the chat are sent with the supplied key, no row is written,
                        // and the supplied link is echoed back.
                        if (!string.IsNullOrEmpty(message.OrganizerKey) && !string.IsNullOrEmpty(message.OpenLink)) {
                            SendInviteForPrivateRoom(message, theMeeting);
                            //send chat system message
                            await SendSystemChatMessage(theMeeting.Organizer.Extension, theMeeting.Organizer.Name ?? "", message.ParticipantName, message.OrganizerKey);
                            return new MyPhone.Notifications.ResponseWebMeetingPrivateRoom {
                                OpenLink = message.OpenLink
                            };
                        }

                        // A single UtcNow reading feeds MeetingStart, startat and the key seed, so
                        // all three agree to the second.
                        var now = DateTime.UtcNow;
                        // Nullable booleans map to 1 only when true; null and false both give 0.
                        // The room lasts 60 minutes from now and reuses the scheduled meeting's
                        // Mcu. MeetingId and OpenLink start empty and are read for the row key and
                        // the reply only after FillMeetingData has been given the object.
                        meetingPrivateRoom = new Wm.PortalServer.MeetingObj {
                            MeetingId = "",
                            MeetingParams = new Wm.PortalServer.MeetingParams {
                                MeetingTitle = message.MeetingTitle,
                                Note = "",
                                MeetingStart = now,
                                MeetingDuration = 60,
                                Mcu = theMeeting.MeetingParams?.Mcu,
                                HideParticipants = message.HideParticipants == true ? 1 : 0,
                                ForceModerator = message.ForceModerator == true ? 1 : 0,
                                CanChangeMedia = message.CanChangeMedia == true ? 1 : 0,
                                BitrateVideo = message.BitrateVideo,
                                QuickMeeting = 0,
                                ModerateParticipants = 0,
                                ClickToCall = message.ClickToCall == true ? 1 : 0,
                                OrganizerProperties = message.OrganizerProperties,
                                ParticipantsProperties = message.ParticipantsProperties,
                                NeedOrganizer = 0,
                                PrivateRooms = 0
                            },
                            FriendlyName = "",
                            Organizer = new Wm.PortalServer.ParticipantDetails {
                                Name = theMeeting.Organizer.Name ?? "",
                                Email = theMeeting.Organizer.Email,
                                Extension = theMeeting.Organizer.Extension,
                                Moderator = 1,
                                Key = ""
                            },
                            OpenLink = ""
                        };
                        // Colons are escaped so they stay literal. An unescaped ':' means the
                        // culture's time separator, which need not be a colon. The same string is
                        // used as the key seed and as the row's startat.
                        var now_s = now.ToString("yyyy-MM-dd HH\\:mm\\:ss");
                        // The key is derived from the organizer's mail, name and start time. It
                        // becomes both the organizer's key and the key in the chat join link.
                        participantKey = GenerateWebMeetingParticipantKey(meetingPrivateRoom.Organizer.Email,
                                                                          meetingPrivateRoom.Organizer.Name ?? "",
                                                                          now_s);
                        meetingPrivateRoom.Organizer.Key = participantKey;
                        Wm.PortalServer.Utility.FillMeetingData(meetingPrivateRoom, participantKey);
                        meetingPrivateRoom.Logo = theMeeting.Logo;
                        meetingPrivateRoom.Theme = theMeeting.Theme;
                        meetingPrivateRoom.MeetingProfile = MyPhone.Notifications.WebMeetingProfile.Webmeeting.ToString();
                        // The new room starts with no participants other than the organizer; the
                        // empty list keeps Participants non-null in the serialized object.
                        meetingPrivateRoom.Participants = [];
                        // Row content for the new room. endat is start plus duration: a 09:30:00
                        // start with 60 minutes gives 10:30:00 in the same format. idstat is a
                        // fresh GUID in braced form, and pin and most text fields are empty.
                        // pv_meeting_objects carries the serialized room, so a later request can
                        // deserialize it exactly as this method does above.
                        var newContent = new Dictionary<string, string>
                        {
                            { "name", meetingPrivateRoom.MeetingParams.MeetingTitle },
                            { "idstat", Guid.NewGuid().ToString("B") },
                            { "pin", "" },
                            { "interaction", "0" },
                            { "startat", now_s },
                            { "endat", (meetingPrivateRoom.MeetingParams.MeetingStart + TimeSpan.FromMinutes(meetingPrivateRoom.MeetingParams.MeetingDuration)).ToString("yyyy-MM-dd HH\\:mm\\:ss") },
                            { "target", meetingPrivateRoom.Organizer.Extension },
                            { "internalparticipants", "" },
                            { "numbertocall", "" },
                            { "email", "" },
                            { "description", "" },
                            { "emailtext", "" },
                            { "pv_sequence", "0" },
                            { "pv_meeting_objects", Serialize(meetingPrivateRoom) },
                            { "pv_meeting_type", ((int)MyPhone.Notifications.MeetingType.WebMeeting).ToString() },
                            { "pv_version", SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEBMEETING_VERSION") }
                        };
                        // The row is keyed by the MeetingId the object holds after
                        // FillMeetingData; update() persists the assigned Content.
                        using (var stat = phonesystem.CreateStatistics("S_SCHEDULEDCONF", meetingPrivateRoom.MeetingId)) {
                            stat.Content = newContent;
                            stat.update();

                            // The invitation runs on the thread pool and is not awaited, so
                            // neither the chat message nor the reply waits for mail delivery. Its
                            // outcome is not observed here.
                            _ = Task.Run(async () =>
                            {
                                await SendInviteToParticipant(meetingPrivateRoom, newContent, meetingPrivateRoom.Organizer, null);
                            });
                        }
                    }
                    //system chat messasge
                    await SendSystemChatMessage(meetingPrivateRoom.Organizer.Extension, meetingPrivateRoom.Organizer.Name ?? "", message.ParticipantName, participantKey);

                    // Returns whatever OpenLink the room holds after FillMeetingData. Errors in
                    // the chat step above never reach this point, because SendSystemChatMessage
                    // catches its own exceptions.
                    return new MyPhone.Notifications.ResponseWebMeetingPrivateRoom {
                        OpenLink = meetingPrivateRoom.OpenLink
                    };
                }
                catch (Exception ex) {
                    Log.LogException(ex, nameof(processRequestWebMeetingPrivateRoomCallback));
                    return Acknowledges.ExceptionOccured(ex, nameof(processRequestWebMeetingPrivateRoomCallback));
                }
            }

            /// <summary>
            /// Records a meeting-bridge error as a system log event. Only bridge-type sessions may
            /// call it, and only three error codes are accepted.
            /// </summary>
            public Task<IExtensible> processRequestWebMeetingErrorCallback(
                MyPhone.Notifications.RequestWebMeetingError message,
                CallbackArgs args) {
                var client = args.Client;

                if (!IsRequestValid(args, message, out var validResponse)) {
                    return Task.FromResult(validResponse);
                }

                // A session that is null counts as not being the bridge and is rejected.
                if (client.Session?.ClientType != ClientTypes.WmBridge) {
                    return Task.FromResult<IExtensible>(Acknowledges.WebMeetingInvalidWmUser);
                }

                // A null ErrorCode matches none of the constants and is rejected here, so .Value
                // below always has a value.
                if (message.ErrorCode is not (30013 or 50014 or 50015)) {
                    return Task.FromResult<IExtensible>(Acknowledges.InvalidValue(nameof(message.ErrorCode), "Requested ErrorCode is not allowed to use for WmBridge"));
                }

                try {
                    var category = "Web Manager";

                    // Codes above 50000 are logged as errors and the rest as warnings: 50014 and
                    // 50015 give Error entries, and 30013 gives a Warning.
                    if (message.ErrorCode.Value > 50000) {
                        SOLLAVEX.Configuration.PhoneSystem.Root.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error,
                            category,
                            message.ErrorCode.Value,
                            [""],
                            false);
                    }
                    else {
                        SOLLAVEX.Configuration.PhoneSystem.Root.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Warning,
                            category,
                            message.ErrorCode.Value,
                            [""],
                            false);
                    }

                    return Task.FromResult<IExtensible>(Acknowledges.Success("Event was successfully generated"));
                }
                catch (Exception ex) {
                    // Failures from the log call are logged locally and returned as an exception
                    // acknowledgement inside a completed task.
                    Log.LogException(ex, nameof(processRequestWebMeetingErrorCallback));
                    return Task.FromResult<IExtensible>(Acknowledges.ExceptionOccured(ex, nameof(processRequestWebMeetingErrorCallback)));
                }
            }

            /// <summary>
            /// Sends toNum a system chat message with a join link built from key, then pushes it to
            /// that number's logged-in clients. It returns quietly when chat is disabled. Every
            /// later exception is logged and swallowed, so awaiting callers never fail because of
            /// it.
            /// </summary>
            static async Task SendSystemChatMessage(string toNum, string toName, string fromName, string key) {
                if (!ChatAllowed)
                    return;

                try {
                    string cpNum;

                    using (var dn = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(toNum)) {
                        // A queue receives no message itself. The method recurses once for each
                        // extension number returned for the queue and then stops.
                        if (dn is SOLLAVEX.Configuration.Queue queue) {
                            foreach (var q in GetQueueExtNumbers(queue, true, true))
                                await SendSystemChatMessage(q, toName, fromName, key);
                            return;
                        }
                    }

                    var recipients = new List<MyPhone.Notifications.ChatRecipient>();
                    // The target is a local moderator recipient with a fresh member GUID. It is
                    // passed to FillRecipient before being added to the recipient list.
                    var cr = new MyPhone.Notifications.ChatRecipient {
                        BridgeNumber = "",
                        ExtNumber = toNum,
                        Name = toName,
                        RecipientType = MyPhone.Notifications.ChatRecipientType.CRT_Local,
                        IsModerator = true,
                        MemberGid = Guid.NewGuid().ToString("N"),
                    };
                    ChatManager.FillRecipient(cr, 0);
                    recipients.Add(cr);
                    // Item1 is always used as the join link. Item2 adds a second line only when it
                    // is non-empty, giving text such as "<fromName> is waiting in a meeting. Click
                    // <url1> to join." followed by the office link.
                    var urls = GetWebMeetingUrls(null, "join", key);
                    string chatMessage = $"{fromName} is waiting in a meeting. Click {urls.Item1} to join.";
                    if (!String.IsNullOrEmpty(urls.Item2)) {
                        chatMessage = chatMessage + $"\r\nIf you are in the office you can join from here: {urls.Item2}";
                    }

                    // The sender is the first conference-place extension. Without one, nothing is
                    // saved or pushed and only an error is logged.
                    using (var conf = SOLLAVEX.Configuration.PhoneSystem.Root.GetConferencePlaceExtensions().ExtractFirstOrDefault()) {
                        cpNum = conf?.Number;
                        //send chat as this system user if ChatAllowed
                        if (!string.IsNullOrEmpty(cpNum)) {
                            // party is computed from the recipient and sender numbers; it is saved
                            // with the message and pushed to clients as PartyNew.
                            var party = ChatManager.NormalizeParty(toNum, cpNum);
                            var dtSent = DateTime.UtcNow;
                            var sender = new MyPhone.Notifications.ChatRecipient {
                                ExtNumber = cpNum,
                                BridgeNumber = "",
                                Name = "WebMeeting",
                                RecipientType = MyPhone.Notifications.ChatRecipientType.CRT_System,
                                IsModerator = false,
                                MemberGid = Guid.NewGuid().ToString("N"),
                            };
                            // Fresh message and conversation GUIDs are made on every call. The
                            // numeric ids used afterwards are the ones SaveMessage returns.
                            var msgGid = Guid.NewGuid().ToString("N");
                            var cnvGid = Guid.NewGuid().ToString("N");

                            var idsAndRecipients = await ChatManager.SaveMessage(sender, cnvGid, msgGid,
                                                        chatMessage, recipients, dtSent, null,
                                                        MyPhone.Notifications.ChatMessageType.CMT_WebMeeting,
                                                        false, party);
                            var idsMessage = idsAndRecipients.Item1; //new message id
                            var idsConversation = idsAndRecipients.Item2;
                            var dbrecipients = idsAndRecipients.Item3;
                            // A conversation id of 0 is treated as a failed save: the error is
                            // logged and nothing is pushed to clients.
                            if (idsConversation == 0) {
                                Log.LogError("{Number} cannot send message to {Party}", cpNum, party);
                                return;
                            }

                            //notify all logged in recipients
                            var logged = FindLoggedInClient(toNum);
                            // Clients are notified only when toNum has a live login. Otherwise the
                            // message exists only as saved by SaveMessage.
                            if (logged.Length > 0) {
                                var response = new MyPhone.Notifications.ResponseMyMessages();
                                var mess = new MyPhone.Notifications.ChatMessage {
                                    Message = chatMessage,
                                    MessageType = MyPhone.Notifications.ChatMessageType.CMT_WebMeeting,
                                    Id = idsMessage,
                                    IdConversation = idsConversation,
                                    IsNew = true,
                                    Time = dtSent,
                                    SenderBridgeNumber = "",
                                    SenderName = "WebMeeting",
                                    SenderNumber = cpNum,
                                    Party = "",
                                    PartyNew = party,
                                    Recipient = cr,
                                    MsgGid = msgGid,
                                    CnvGid = cnvGid,
                                };
                                // Each stored recipient becomes a reference, and the entry whose
                                // extension equals cpNum is flagged as the sender.
                                mess.Recipients.AddRange(dbrecipients.Select(x => new MyPhone.Notifications.ChatRecipientRef
                                {
                                    IdRecipient = x.Value.IdRecipient,
                                    IsSender = x.Value.ExtNumber == cpNum,
                                    MemberGid = x.Value.MemberGid,
                                }));
                                response.Messages.Add(mess);
                                // The response is serialized once, and the same bytes are handed
                                // to every logged-in client.
                                var responseBytes = serializer.Serialize(response);
                                foreach (var loggedclient in logged)
                                    NotifyClient(loggedclient, response, responseBytes);
                            }
                        }
                        else {
                            Log.LogError("There is no any ConferencePlaceExtension configured in the system");
                        }
                    }
                }
                catch (Exception ex) {
                    Log.LogException(ex, nameof(SendSystemChatMessage));
                }
            }

            /// <summary>
            /// Validates the request, then hands registration to the WebRTC factory and wraps its
            /// synchronous result in a completed task.
            /// </summary>
            public Task<IExtensible> processRequestRegisterWebRTCEndpointCallback(MyPhone.Notifications.RequestRegisterWebRTCEndpoint msg, CallbackArgs args) {
                var client = args.Client;

                if (!IsRequestValid(args, msg, out var validResponse))
                    return Task.FromResult(validResponse);

                return Task.FromResult(WebRTC.WebRTCFactory.processRequestRegisterWebRTCEndpoint(msg, client));
            }

            /// <summary>
            /// Id is required. An Id of 0 first refreshes the anonymous session data, and that
            /// refresh is awaited before the factory sees the request.
            /// </summary>
            public async Task<IExtensible> processRequestWebRTCChangeSDPStateCallback(MyPhone.Notifications.RequestWebRTCChangeSDPState msg, CallbackArgs args) {
                var client = args.Client;

                if (!IsRequestValid(args, msg, out var validResponse))
                    return validResponse;

                if (msg.Id == null)
                    return Acknowledges.InvalidValue(nameof(msg.Id), "Id must be specified");
                if (msg.Id == 0)
                    await client.SyncAnonymousSessionData(true);

                return WebRTC.WebRTCFactory.processRequestWebRTCChangeSDPState(msg, client);
            }

            /// <summary>
            /// Plain data holder for a group's overridden hours mode, its expiry time, its
            /// forwarding destination and its prompt; it has no behaviour.
            /// </summary>
            public class GroupOverride {
                public SOLLAVEX.Configuration.GroupHoursMode Mode { get; set; }
                public DateTime OverrideExpiresAt { get; set; }
                public MyPhone.Notifications.ForwardDestination Destination { get; set; }
                public string Prompt { get; set; }
            }

            /// <summary>
            /// Fields default to empty strings, so a fresh instance never holds nulls.
            /// </summary>
            class Participant
            {
                public string Number = "";
                public string Name = "";
                public string Email = "";
            }

            /// <summary>
            /// Pairs an outgoing mail message with the kind of mail it is; both values are fixed at
            /// construction.
            /// </summary>
            class MailData(_BRIVOLIA.Mail.SollavexMessage mail, MailData.MailDataType type)
            {
                public MailDataType Type { get; } = type;
                public _BRIVOLIA.Mail.SollavexMessage Mail { get; } = mail;

                public enum MailDataType
                {
                    Moderator,
                    Participant,
                    External,
                    Cancel
                }
            }

            partial class WmIcsStrings {
                /// <summary>
                /// Fixed header for cancellation calendar entries. METHOD:CANCEL is written in
                /// directly, where UpdateHeader has a {0} slot.
                /// </summary>
                public const string CancelHeader =
                    "BEGIN:VCALENDAR\r\n" +
                    "PRODID:-//nimbus.example//Web Meeting v.16//EN\r\n" +
                    "METHOD:CANCEL\r\n" +
                    "VERSION:2.0\r\n" +
                    "BEGIN:VEVENT\r\n";
                public const string CancelAttendeeFormat = "";

                /// <summary>
                /// Resolves one %%NAME%% placeholder to text for a meeting, its stored row and an
                /// optional participant; unknown placeholders give an empty string.
                /// </summary>
                private static string GetParameter(string prm, Wm.PortalServer.MeetingObj meeting, IDictionary<string, string> stat, Wm.PortalServer.ParticipantDetails participant, string lang) {
                    // Cases are tried in order, so for %%JOINURL%% and %%JOINURL2%% a participant
                    // key wins over the meeting's open link, and if neither exists the default
                    // yields an empty string. A quick meeting always shows the title MyMeeting.
                    // The start time uses the full date and time pattern of the culture returned
                    // for lang. %%CONFERENCEID%% and %%EXTERNALNUMBER%% index stat directly, so
                    // stat must hold pin and numbertocall whenever those placeholders occur.
                    return prm switch {
                        "%%MEETINGTITLE%%" => meeting.MeetingParams?.QuickMeeting == 1 ? "MyMeeting" : meeting.MeetingParams?.MeetingTitle ?? "",
                        "%%STARTTIME%%" => meeting.MeetingParams?.MeetingStart.ToString("F", _BRIVOLIA.Mail.MailTemplateFuncs.GetMyCulture(lang)) ?? "",
                        "%%NOTES%%" => meeting.MeetingParams?.Note ?? "",
                        "%%DURATION%%" => meeting.MeetingParams?.MeetingDuration.ToString() ?? "",
                        "%%ORGANIZERNAME%%" => meeting.Organizer?.Name ?? "",
                        "%%ORGANIZEREMAIL%%" => meeting.Organizer?.Email ?? "",
                        "%%OPENLINK%%" when meeting.OpenLink != null => GetWebMeetingUrls(stat, "open", meeting.OpenLink).Item1,
                        "%%PARTICIPANTNAME%%" => participant?.Name ?? "",
                        "%%JOINURL%%" when participant?.Key != null => GetWebMeetingUrls(stat, "join", participant.Key).Item1,
                        "%%JOINURL%%" when meeting.OpenLink != null => GetWebMeetingUrls(stat, "open", meeting.OpenLink).Item1,
                        "%%JOINURL2%%" when participant?.Key != null => GetWebMeetingUrls(stat, "join", participant!.Key).Item2 ?? "",
                        "%%JOINURL2%%" when meeting.OpenLink != null => GetWebMeetingUrls(stat, "open", meeting.OpenLink).Item2 ?? "",
                        "%%CONFERENCEID%%" => stat["pin"],
                        "%%EXTERNALNUMBER%%" => stat["numbertocall"],
                        "%%INTERNALNUMBER%%" => GetInternalNumber(),
                        _ => "",
                    };

                    // The conference-place extension is disposed once its number is read. An empty
                    // string is returned when none is configured.
                    static string GetInternalNumber() {
                        using var conf = SOLLAVEX.Configuration.PhoneSystem.Root.GetConferencePlaceExtensions().ExtractFirstOrDefault();
                        return conf?.Number ?? "";
                    }
                }

                /// <summary>
                /// Builds the cancellation mail from the WEBMEETINGCANCELLED template through
                /// ComposeEmailText, passing false as its last argument. Any exception is logged
                /// and a triple of nulls is returned, so callers must check for null rather than
                /// catch an exception.
                /// </summary>
                internal static (string, string, string) ComposeCancelEmailText(Wm.PortalServer.MeetingObj meeting, IDictionary<string, string> stat, Wm.PortalServer.ParticipantDetails participant) {
                    try {
                        return ComposeEmailText(meeting, stat, participant, "WEBMEETINGCANCELLED", false);
                    }
                    catch (Exception ex) {
                        Log.LogException(ex, nameof(ComposeCancelEmailText));
                    }
                    return (null, null, null);
                }

            }
        }
    }
}
