/*
 * Creates, updates or deletes a scheduled web meeting, depending on whether the request carries an
 * Id, and emails the affected participants. Each meeting is kept twice in one S_SCHEDULEDCONF
 * record: as flat string fields such as name, pin, startat, endat and target, and as the whole
 * MeetingObj serialized into pv_meeting_objects, so every change must reach both before update()
 * saves the record. Mail goes out only after saving, and only for webinars or Sollavex calendar
 * meetings, except that a bridge client also gets plain emails for added participants. Exceptions
 * inside the main body are logged and returned as an error acknowledgement, and mail failures
 * never reach the caller.
 */
using ExtensionUtils;
using LoggerNet;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;
using Wm.PortalServer;
using DateTime = System.DateTime;
using Microsoft.Extensions.Logging;

namespace MyPhoneServer.Common;
internal static partial class ClientManager
{
    internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
    {
        /// <summary>
        /// Returns either an acknowledgement or, on creation, the meeting state as seen by its
        /// organizer. On creation a null internalParticipants or externalParticipants is stored as
        /// an empty string; on update a null leaves the stored value unchanged.
        /// </summary>
        private static IExtensible DoProcessWebMeetingStateCallback(WebMeetingState message, CallbackArgs args, string? internalParticipants = null, string? externalParticipants = null)
        {
            var client = args.Client;
            // Both checks run before the try block, so an exception thrown in them is not turned
            // into an ExceptionOccured acknowledgement.
            if (!IsRequestValid(args, message, out var response)) return response;
            if (!WebMeetingEnabled(client, out response)) return response;
            try
            {
                var isWmBridge = false;
                if (client.Session?.ClientType == ClientTypes.WmBridge)
                    isWmBridge = true;

                // A missing Id means a new meeting; any Id means the stored meeting is updated or
                // deleted.
                if (message.Id == null)
                {
                    if (string.IsNullOrEmpty(message.Name)) return Acknowledges.RequiredFieldIsEmpty("WM Name cannot be empty, it is required field", nameof(message.Name));
                    if (string.IsNullOrEmpty(message.StartAtUTC)) return Acknowledges.RequiredFieldIsEmpty("StartAtUTC cannot be empty, it is required field", nameof(message.StartAtUTC));

                    string? organizerExt;
                    // A bridge acts on behalf of the organizer named in the message, so a bridge
                    // request must carry Organizer; any other client is always the organizer
                    // itself.
                    if (client.Session?.ClientType == ClientTypes.WmBridge)
                        organizerExt = message.Organizer!.ExtensionNumber;
                    else
                        organizerExt = client.UserID;

                    if (string.IsNullOrEmpty(organizerExt)) return Acknowledges.WebMeetingInvalidOrganizer;
                    // A number that is unknown or not an Extension throws, and the catch below
                    // turns that into an error acknowledgement.
                    using var organizer = PhoneSystem.Root.GetDNByNumber(organizerExt) as Extension ?? throw new Exception("client's Extension doesn't exist");
                    var organizerName = organizer.GetName() ?? "";
                    var organizerEmail = organizer.EmailAddress ?? "";
                    var organizerFriendlyName = organizer.GetPropertyValue("WM_FRIENDLYNAME") ?? "";
                    // The email must contain a non-whitespace character, while name and friendly
                    // name only need to be non-empty.
                    if (string.IsNullOrWhiteSpace(organizerEmail) || string.IsNullOrEmpty(organizerName)
                        || string.IsNullOrEmpty(organizerFriendlyName)) return Acknowledges.WebMeetingInvalidOrganizer;
                    // StartAtUTC must match exactly "yyyy-MM-dd HH:mm:ss" and is read as UTC, so
                    // "14:30:00" stays 14:30 UTC; any other shape throws FormatException. A null
                    // Duration becomes 0, and each nullable flag maps true to 1 and false or null
                    // to 0.
                    var meeting = new MeetingObj
                    {
                        MeetingParams = new()
                        {
                            MeetingTitle = message.Name,
                            Note = message.Description,
                            MeetingStart = DateTime
                                           .ParseExact(message.StartAtUTC, "yyyy-MM-dd HH\\:mm\\:ss",
                                                       System.Globalization.DateTimeFormatInfo.InvariantInfo,
                                                       System.Globalization.DateTimeStyles.AssumeUniversal)
                                           .ToUniversalTime(),
                            MeetingDuration = message.Duration ?? 0,
                            Mcu = message.PreferredMCU,
                            HideParticipants = (message.HideParticipants is true) ? 1 : 0,
                            ForceModerator = (message.ForceModerator is true) ? 1 : 0,
                            CanChangeMedia = (message.CanChangeMedia is true) ? 1 : 0,
                            NeedOrganizer = (message.NeedOrganizer is true) ? 1 : 0,
                            BitrateVideo = message.BitrateVideo,
                            QuickMeeting = 0,
                            ModerateParticipants = 0,
                            OrganizerProperties = "AVT",
                            ParticipantsProperties = message.ParticipantsProperties ?? "AVT",
                            PrivateRooms = 0,
                            ClickToCall = 0,
                        },
                        FriendlyName = "",
                        Organizer = new()
                        {
                            Name = organizerName,
                            Email = organizerEmail,
                            Extension = organizerExt,
                            Moderator = 1,
                            Key = "",
                        },
                        Logo = LogoName,
                        MeetingProfile = (message.MeetingProfile ?? WebMeetingProfile.Webmeeting).ToString(),
                        MeetingId = "",
                        OpenLink = "",
                    };
                    // The key is derived from the organizer's email, name and the raw start
                    // string, and is set on the organizer before FillMeetingData receives the
                    // meeting.
                    var organizerKey = GenerateWebMeetingParticipantKey(organizerEmail, organizerName, message.StartAtUTC);
                    meeting.Organizer.Key = organizerKey;
                    Utility.FillMeetingData(meeting, organizerKey);
                    // In single-group mode the set holds every member number of the organizer's
                    // non-favorite groups, and ParticipantToDetails gets it to judge each
                    // participant; otherwise it passes null.
                    HashSet<string>? singlegroupExtensions = null;
                    if (IsSingleGroupMode)
                        singlegroupExtensions = new(organizer.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.Number) ?? []);
                    var meetingType = message.Type ?? MeetingType.Mixed;
                    var participants = new List<ParticipantDetails>();
                    // Participants is dereferenced without a check, so a create request must
                    // include a participant list.
                    foreach (var pp in message.Participants!.Items)
                    {
                        var (participant, dn) = ParticipantToDetails(pp, message.StartAtUTC, singlegroupExtensions);
                        // The first participant that ParticipantToDetails rejects aborts the whole
                        // request with nothing stored; a 300-character name is cut to its first
                        // 255 characters in the error, and dn carries the error detail.
                        if (participant == null)
                            return Acknowledges.WebMeetingInvalidParticipantWithError(pp.Name!.Length > 255 ? pp.Name![..255] : pp.Name!, dn!);
                        // Type 0 is internal; any other type with the Sollavex calendar needs an email
                        // for every participant, because the invitations sent below go out by
                        // email.
                        if (meetingType != 0 &&
                            message.CalendarType == CalendarServiceType.Sollavex &&
                            string.IsNullOrWhiteSpace(participant.Email))
                        {
                            return Acknowledges.WebMeetingInvalidParticipant(participant.Name + ' ' + participant.Extension);
                        }

                        participants.Add(participant);
                    }

                    meeting.Participants = [.. participants];

                    // An empty PIN is generated only for Mixed or Internal meetings, and a null
                    // from GetNewPin aborts. A supplied PIN must pass IsPinUnique.
                    if (string.IsNullOrEmpty(message.Pin))
                    {
                        if (meetingType == MeetingType.Mixed || meetingType == MeetingType.Internal)
                        {
                            message.Pin = GetNewPin();
                            if (message.Pin == null)
                                return Acknowledges.CannotGeneratePin;
                        }
                    }
                    else if (!IsPinUnique(message.Pin))
                    {
                        return Acknowledges.WebMeetingInvalidPin;
                    }

                    // The record is created under the PIN, and a nonzero ID is treated as a clash
                    // and rejected, a second guard beside IsPinUnique.
                    using var s = phonesystem.CreateStatistics("S_SCHEDULEDCONF", message.Pin!);
                    if (s.ID != 0)
                        return Acknowledges.WebMeetingInvalidPin;
                    s["name"] = message.Name!;
                    // Format "B" writes the new GUID in braces, so every record gets a distinct
                    // idstat.
                    s["idstat"] = Guid.NewGuid().ToString("B");
                    s["pin"] = message.Pin ?? "";
                    s["interaction"] = (message.DisableUserInteractions is true) ? "1" : "0";
                    s["startat"] = message.StartAtUTC!;
                    // End time is start plus duration in minutes: 14:30:00 with 45 minutes gives
                    // 15:15:00, and a zero duration makes endat equal startat.
                    s["endat"] = (meeting.MeetingParams.MeetingStart +
                                  TimeSpan.FromMinutes(meeting.MeetingParams.MeetingDuration))
                        .ToString("yyyy-MM-dd HH\\:mm\\:ss");
                    // Target lists the organizer and each moderator participant with an extension,
                    // with no duplicates: moderators 101, 102 and 101 with organizer 100 give
                    // those three numbers once each, in the set's order.
                    s["target"] = string.Join(",", new HashSet<string>(meeting.Participants?
                                                                         .Where(x => x.Moderator == 1 &&
                                                                                     !string.IsNullOrEmpty(x.Extension))
                                                                         .Select(x => x.Extension ?? "") ??
                                                                         [])
                                                                    {
                                                                        meeting.Organizer.Extension
                                                                    });
                    s["internalparticipants"] = internalParticipants ?? "";
                    s["pv_call_to_external_numbers"] = externalParticipants ?? "";
                    // Falls back from the request to the CONFERENCEMAINNUMBER parameter, then to
                    // an empty string.
                    s["numbertocall"] = message.NumberToCall ?? phonesystem.GetParameterValue("CONFERENCEMAINNUMBER") ?? "";
                    // Only participants without an extension but with an email are listed here,
                    // joined by commas.
                    s["email"] =
                        string.Join(',',
                                    meeting.Participants?
                                           .Where(x => string.IsNullOrEmpty(x.Extension) &&
                                                       !string.IsNullOrEmpty(x.Email))
                                           .Select(x => x.Email ?? "") ?? []);
                    s["description"] = message.Description!;
                    s["emailtext"] = "";
                    // The sequence starts at 0 and each update increments it.
                    s["pv_sequence"] = "0";
                    // The update path reads this serialized object back, so every field it needs
                    // must be set on meeting by now.
                    s["pv_meeting_objects"] = Serialize(meeting);
                    s["pv_meeting_type"] = ((int)meetingType).ToString();
                    s["pv_calendar_type"] = (message.CalendarType ?? CalendarServiceType.NoService).ToString();
                    s["pv_organizer_name"] = meeting.Organizer.Name;
                    s["pv_organizer_email"] = meeting.Organizer.Email;
                    s["pv_version"] = phonesystem.GetParameterValue("WEBMEETING_VERSION")!;
                    // Saved before mailing, so a failed invitation never leaves an unsaved
                    // meeting.
                    s.update();
                    if (IsWebinar(meeting) || message.CalendarType == CalendarServiceType.Sollavex)
                        SendInviteToAll(meeting, s);
                    return MeetingObjToWebMeetingState(meeting, s, WebMeetingRole.Organizer);
                }

                // ReSharper disable once AccessToDisposedClosure
                using var stat = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", message.Id.Value);
                // An unknown Id, or a stored object that fails to deserialize, is reported as not
                // found; a missing organizer or parameters get their own errors.
                if (stat == null)
                    return Acknowledges.WebMeetingNotFound(message.Id.Value);
                var objJson = stat["pv_meeting_objects"];
                var meeting1 = Deserialize(objJson);
                if (meeting1 == null)
                    return Acknowledges.WebMeetingNotFound(message.Id.Value);
                if (meeting1.Organizer == null)
                    return Acknowledges.WebMeetingInvalidOrganizer;
                if (meeting1.MeetingParams == null)
                    return Acknowledges.WebMeetingInvalidParameters;

                // Only a bridge may change someone else's meeting; other clients must be its
                // organizer.
                if (!isWmBridge)
                {
                    if (meeting1.Organizer.Extension != client.UserID)
                        return Acknowledges.WebMeetingAccessDenied;
                }

                Log.LogDebug("WebMeetingState: {Data}", message);
                // Only Deleted is acted on here; any other action, or none, falls through to the
                // partial update below.
                if (message.Action is { } action) // update or delete
                {
                    if (action == ActionType.Deleted)
                    {
                        // Quick meetings are refused deletion and stay unchanged.
                        if (meeting1.MeetingParams.QuickMeeting == 1)
                        {
                            Log.LogWarning("User cannot delete QuickMeeting");
                            return Acknowledges.WebMeetingCannotDeleteQM;
                        }

                        // Cancellations are started before Delete while the record still holds its
                        // data; the stored calendar type is compared as the enum name written at
                        // creation or update.
                        if (IsWebinar(meeting1) || stat["pv_calendar_type"] == nameof(CalendarServiceType.Sollavex))
                            SendCancelToAll(meeting1, stat);
                        stat.Delete();
                        var ack = Acknowledges.Success("WebMeeting was successfully deleted");
                        Log.LogDebug("Response: {Data}", ack);
                        return ack;
                    }
                }

                // An unreadable sequence counts as 0, so the update stores 1; a stored "3" becomes
                // "4".
                if (!int.TryParse(stat["pv_sequence"], out var seq))
                    seq = 0;
                seq++;
                // An unreadable type defaults to 2, Mixed, which also decides the email rule for
                // inserted participants below.
                if (!int.TryParse(stat["pv_meeting_type"], out var typeInt))
                    typeInt = 2; // 3. Internal + External, 2. Mixed, 1. External, 0 - internal
                var storedMeetingType = (MeetingType)typeInt;
                // PIN and number to call cannot change: they may be omitted or repeat the stored
                // value, and both checks run before the record is touched.
                if (!string.IsNullOrEmpty(message.Pin) && stat["pin"] != message.Pin)
                    return Acknowledges.WebMeetingPinIsReadonly;
                if (!string.IsNullOrEmpty(message.NumberToCall) && stat["numbertocall"] != message.NumberToCall)
                    return Acknowledges.WebMeetingNumberToCallIsReadonly;
                var storedCalendarType = stat["pv_calendar_type"];
                stat.clearall();
                stat["pv_sequence"] = seq.ToString();
                // Each field below changes only when the request carries it, so null means
                // unchanged while an empty string is still applied.
                if (message.Name != null)
                {
                    meeting1.MeetingParams.MeetingTitle = message.Name;
                    stat["name"] = message.Name;
                }

                if (message.Description != null)
                {
                    meeting1.MeetingParams.Note = message.Description;
                    stat["description"] = message.Description;
                }

                // A new start recomputes endat with the current duration; if the duration also
                // changes, endat is computed again below with both new values, so 10:00 with 90
                // minutes ends at 11:30.
                if (message.StartAtUTC != null)
                {
                    meeting1.MeetingParams.MeetingStart = DateTime
                                                          .ParseExact(message.StartAtUTC, "yyyy-MM-dd HH\\:mm\\:ss",
                                                                      System.Globalization.DateTimeFormatInfo.
                                                                          InvariantInfo,
                                                                      System.Globalization.DateTimeStyles.
                                                                          AssumeUniversal)
                                                          .ToUniversalTime();
                    stat["startat"] = message.StartAtUTC;
                    stat["endat"] = (meeting1.MeetingParams.MeetingStart + TimeSpan.FromMinutes(meeting1.MeetingParams.MeetingDuration))
                        .ToString("yyyy-MM-dd HH\\:mm\\:ss");
                }

                if (message.PreferredMCU != null)
                    meeting1.MeetingParams.Mcu = message.PreferredMCU;
                if (message.Duration != null)
                {
                    meeting1.MeetingParams.MeetingDuration = (int)message.Duration!;
                    stat["endat"] = (meeting1.MeetingParams.MeetingStart + TimeSpan.FromMinutes(meeting1.MeetingParams.MeetingDuration))
                        .ToString("yyyy-MM-dd HH\\:mm\\:ss");
                }

                if (message.CanChangeMedia != null)
                    meeting1.MeetingParams.CanChangeMedia = message.CanChangeMedia.Value ? 1 : 0;
                if (message.ForceModerator != null)
                    meeting1.MeetingParams.ForceModerator = message.ForceModerator.Value ? 1 : 0;
                if (message.HideParticipants != null)
                    meeting1.MeetingParams.HideParticipants = message.HideParticipants.Value ? 1 : 0;
                if (message.NeedOrganizer != null)
                    meeting1.MeetingParams.NeedOrganizer = message.NeedOrganizer.Value ? 1 : 0;
                if (message.ParticipantsProperties != null)
                    meeting1.MeetingParams.ParticipantsProperties = message.ParticipantsProperties;
                if (message.BitrateData != null)
                    meeting1.MeetingParams.BitrateData = (int)message.BitrateData;
                if (message.BitrateVideo != null)
                    meeting1.MeetingParams.BitrateVideo = (int)message.BitrateVideo;
                // The interaction flag lives only in the record, never in the serialized meeting.
                if (message.DisableUserInteractions != null)
                    stat["interaction"] = message.DisableUserInteractions.Value ? "1" : "0";

                // Both added lists receive the same participants; which one is mailed depends on
                // the branch taken after saving.
                var removedParticipants = new List<ParticipantDetails>();
                var addedParticipants = new List<ParticipantDetails>();
                var addedParticipantsForWmUser = new List<ParticipantDetails>();
                // The organizer is looked up on every update, even with no participant changes,
                // and an organizer that no longer exists fails the whole update.
                using var organizer1 = PhoneSystem.Root.GetDNByNumber(meeting1.Organizer.Extension) as Extension ??
                                      throw new Exception("client's Extension doesn't exist");
                if (message.Participants != null)
                {
                    HashSet<string>? singlegroupExtensions = null;
                    if (IsSingleGroupMode)
                        singlegroupExtensions = new(organizer1.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.Number) ?? []);
                    // Changes go to a working copy, so an early return on a bad participant leaves
                    // the meeting's list as it was.
                    var l = new List<ParticipantDetails>(meeting1.Participants ?? []);
                    foreach (var prt in message.Participants.Items)
                    {
                        if (prt.Action == ActionType.Deleted)
                        {
                            // Removal matches on Key; a key not found is skipped without error.
                            var p = l.FirstOrDefault(x => x.Key == prt.Key);
                            if (p != null)
                            {
                                l.Remove(p);
                                removedParticipants.Add(p);
                            }
                        }
                        else if (prt.Action == ActionType.Inserted)
                        {
                            // A participant with the organizer's email is ignored. One whose email
                            // is already listed is not added again but is still put on both lists
                            // and invited again.
                            if (meeting1.Organizer.Email != prt.Email)
                            {
                                var p = l.FirstOrDefault(x => x.Email == prt.Email);
                                if (p == null)
                                {
                                    // The start is formatted back to the same pattern the create
                                    // path passes, so participant keys come from the same kind of
                                    // string.
                                    var (particip, dn) = ParticipantToDetails(prt, meeting1.MeetingParams.MeetingStart.ToString("yyyy-MM-dd HH\\:mm\\:ss"), singlegroupExtensions);
                                    if (particip == null)
                                        return Acknowledges.WebMeetingInvalidParticipantWithError(prt.Name?.Length > 255 ? prt.Name?[..255] ?? "" : prt.Name ?? "", dn!);
                                    if (storedMeetingType != 0 &&
                                        message.CalendarType == CalendarServiceType.Sollavex &&
                                        string.IsNullOrWhiteSpace(particip.Email))
                                    {
                                        return Acknowledges.WebMeetingInvalidParticipant(particip.Name + ' ' + particip.Extension);
                                    }
                                    l.Add(particip);
                                    p = particip;
                                }
                                addedParticipantsForWmUser.Add(p);
                                addedParticipants.Add(p);
                            }
                            else
                            {
                                Log.LogWarning("Ignoring participant {Email}({Name}): email is the same as organizer's email",
                                          prt.Email, prt.Name ?? "");
                            }
                        }
                    }

                    // Target is rebuilt with the organizer first and moderator extensions after,
                    // without removing duplicates; Trim(',') turns "100," into "100" when there
                    // are no moderators.
                    meeting1.Participants = l.ToArray();
                    stat["target"] = (
                            "" +
                            meeting1.Organizer.Extension + "," + string.Join(",",
                                meeting1.Participants.Where(x => x.Moderator == 1 && !string.IsNullOrEmpty(x.Extension))
                                        .Select(x => x.Extension).ToArray())
                        ).Trim(',');
                }

                if (internalParticipants != null)
                    stat["internalparticipants"] = internalParticipants;
                if (externalParticipants != null)
                    stat["pv_call_to_external_numbers"] = externalParticipants;
                stat["pv_meeting_objects"] = Serialize(meeting1);
                if (message.CalendarType is { } calType)
                    stat["pv_calendar_type"] = calType.ToString();
                stat.update();
                // The record is disposed when the method returns, so the background tasks work
                // from this Content snapshot and the meeting object.
                var statContent = stat.Content;
                if (IsWebinar(meeting1) || message.CalendarType == CalendarServiceType.Sollavex ||
                    (message.CalendarType == null && storedCalendarType == nameof(CalendarServiceType.Sollavex)))
                {
                    // Mailing is fire-and-forget: success is returned without waiting,
                    // cancellations go before invitations, and errors in the task never reach the
                    // caller.
                    Task.Run(async () =>
                    {
                        foreach (var p in removedParticipants)
                        {
                            await SendCancelToParticipant(meeting1, statContent, p);
                        }
                        foreach (var p in addedParticipants)
                        {
                            await SendInviteToParticipant(meeting1, statContent, p);
                        }
                    });
                }
                else if (isWmBridge)
                {
                    // Bridge updates of other meetings send only plain email bodies, with no
                    // calendar attachment, and only to added participants.
                    Task.Run(async () =>
                    {
                        foreach (var p in addedParticipantsForWmUser)
                        {
                            await SendInviteBody(meeting1, statContent, p);
                        }
                    });
                }

                return Acknowledges.Success("WebMeeting was successfully updated");
            }
            catch (Exception e)
            {
                // Any exception in the create or update path is logged and returned as an
                // acknowledgement instead of propagating.
                Log.LogException(e);
                return Acknowledges.ExceptionOccured(e);
            }
        }

        /// <summary>
        /// Sends one participant a meeting email without an ICS attachment, for the bridge branch
        /// of updates.
        /// </summary>
        private static async Task SendInviteBody(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant)
        {
            string to = participant.Email;
            // Nothing is sent when ComposeEmailText yields no body or no subject; groupNumber is
            // passed on to the mail service as is.
            var (body, subj, groupNumber) = WmIcsStrings.ComposeEmailText(meeting, stat, participant, "WEBMEETING", false);
            if (body == null || subj == null)
                return;
            Log.LogTrace("Sending WebMeeting email without ICS to participant {EmailToSend}.", to);
            try
            {
                // The body counts as HTML only if it contains "<html>", and replies and the sender
                // name come from the organizer when one is set.
                await InjectionVariables.MailSenderService.SendMailAsync(new _BRIVOLIA.Mail.SollavexMessage
                {
                    Body = body,
                    Recipient = to,
                    Subject = subj,
                    ReplyTo = meeting.Organizer?.Email,
                    IsBodyHtml = body.Contains("<html>"),
                    DisplayName = meeting.Organizer?.Name,
                    GroupNumber = groupNumber,
                });
            }
            catch (Exception e)
            {
                // Failures are only logged as warnings, so one failed recipient doesn't stop the
                // loop mailing the rest.
                Log.LogWarning("Failed to send mail: {Exception}", e);
            }
        }


    }
}
