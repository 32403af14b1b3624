/*
 * Serves three client requests about scheduled phone conferences, each keyed by a numeric PIN. The
 * first creates, updates or deletes a schedule: it checks that the PIN and record id agree and
 * that the caller is a moderator, then merges the supplied fields into the stored record. It then
 * works out which addresses get an invitation or a cancellation by comparing the new list with the
 * one saved last time. The second returns a stored schedule in the same message shape that the
 * first accepts, so a client can edit it and send it back. The third proposes an unused six-digit
 * PIN with default times for a new conference.
 */
using MyPhone.Notifications;
using ProtoBuf;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;
using Ack = MyPhone.Notifications.ResponseAcknowledge;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Requests carrying webMeetingScheduleState go to the web-meeting handler. All others
            /// end in exactly one Ack, built either by the PIN/id checks, by the moderator path, or
            /// by the catch block, and every branch reaches the single return at the end.
            /// </summary>
            public Task<IExtensible> processRequestUpsertScheduledConferenceCallback(RequestUpsertScheduledConference message, CallbackArgs args)
            {
                var clientInfo = args.Client;
                var transport = args.Transport;

                // The web-meeting handler returns either the new WebMeetingState or an error
                // reply. The state is turned into a plain success Ack, and any other reply is
                // passed back unchanged.
                if (message.webMeetingScheduleState != null)
                {
                    var r = DoProcessWebMeetingStateCallback(message, args);
                    if (r is WebMeetingState)
                        return Task.FromResult<IExtensible>(Acknowledges.Success());
                    else
                        return Task.FromResult(r);
                }

                // When validation fails, msg2Reply already holds the reply to send, so it is
                // returned as is.
                var err = ClientManager.IsRequestValid(args, message,  out var msg2Reply);
                if (!err)
                    return Task.FromResult(msg2Reply);

                Ack acknowledge;
                // The PIN must be non-empty, only ASCII digits and at least six characters long.
                // For example, "123456" passes, while "12345" and "12a456" both get
                // ConferenceInvalidPin. Template PINs are always six digits, so they pass.
                if (!string.IsNullOrEmpty(message.ConferencePIN) && message.ConferencePIN.All(char.IsAsciiDigit) && message.ConferencePIN.Length > 5)
                {
                    try
                    {
                        // The schedule is looked up by PIN, and ID 0 means no record exists yet.
                        // The using block disposes it on every exit, including the goto jumps to
                        // SendReply.
                        using var conference = ClientManager.phonesystem.CreateStatistics("S_SCHEDULEDCONF", message.ConferencePIN);
                        // These checks enforce create-versus-update intent. An Id with no record
                        // means the schedule does not exist. A record with no Id means a create
                        // would collide with it. A record and an Id that differ mean a mismatch.
                        // For example, if the PIN belongs to record 42 and the request carries Id
                        // 17, the third branch fires.
                        if (conference.ID == 0 && message.Id != null)
                        {
                            acknowledge = Acknowledges.ConferenceWithPinDoesNotExist(message.ConferencePIN);
                            goto SendReply;
                        }
                        else if (conference.ID != 0 && message.Id == null)
                        {
                            acknowledge = Acknowledges.ConferenceWithPinAlreadyExists(message.ConferencePIN);
                            goto SendReply;
                        }
                        else if (!(conference.ID == 0 || message.Id == null || conference.ID == message.Id))
                        {
                            acknowledge = Acknowledges.ConferencePinAndIdDoesNotMatch(message.ConferencePIN, message.Id);
                            goto SendReply;
                        }
                        // An existing record whose stored pin differs from the requested PIN is
                        // rejected, so a schedule's PIN can never be changed by an update.
                        if (conference.ID != 0 && message.ConferencePIN != conference["pin"])
                        {
                            acknowledge = Acknowledges.ConferencePinIsReadOnly;
                        }
                        else
                        {
                            // A stored interaction value of "2" blocks both update and delete.
                            // This handler itself only ever writes "0" or "1" there.
                            if (conference["interaction"] == "2")
                            {
                                acknowledge = Acknowledges.ConferenceIsCancelled;
                            }
                            else if (ClientIsModerator(conference, clientInfo))
                            {
                                // Deleting needs an existing record and is refused for meeting
                                // type "2". Cancellation emails go only to the stored pv_sent_to
                                // list, and only when the stored calendar type is Sollavex. The record
                                // is deleted even when no emails are sent.
                                if (message.DeleteSchedule == true)
                                {
                                    if (conference.ID == 0)
                                    {
                                        acknowledge = Acknowledges.ConferenceWithPinDoesNotExist(message.ConferencePIN);
                                        goto SendReply;
                                    }

                                    if (conference["pv_meeting_type"] == "2")
                                    {
                                        acknowledge = Acknowledges.ConferenceAccessDenied;
                                        goto SendReply;
                                    }

                                    if (conference["pv_calendar_type"] == CalendarServiceType.Sollavex.ToString())
                                    {
                                        var cancelledParticipants = conference["pv_sent_to"];
                                        if (!string.IsNullOrEmpty(cancelledParticipants))
                                        {
                                            var cancelledParticipantsList = ListOfExternalEmails(cancelledParticipants);
                                            Log.LogDebug("Cancelled schedule distribution list: {Data}", cancelledParticipants);
                                            SendEmail(ServerMessageProcessor.UpdateFlags.GeneralInfo, conference, null, null, null, cancelledParticipantsList, true);
                                        }
                                    }
                                    conference.Delete();
                                    acknowledge = Acknowledges.Success();
                                    goto SendReply;
                                }

                                // Meeting types "1" and "2" can only be edited through the
                                // webMeetingScheduleState path handled at the top of the method.
                                // Any other value, including an empty one, falls to default.
                                switch (conference["pv_meeting_type"])
                                {
                                    case "1":
                                    case "2":
                                        // Do not allow to update of combined and web meeting using old API
                                        acknowledge = Acknowledges.InvalidValue(nameof(RequestUpsertScheduledConference.webMeetingScheduleState), "Mixed/WebMeeting conferences update requires webMeetingScheduleState specified");
                                        goto SendReply;
                                    default:
                                        {
                                            // updateState collects which parts of the schedule
                                            // changed. It later decides which recipients are
                                            // mailed and what kind of mail SendEmail produces.
                                            var updateState = UpdateFlags.None;
                                            var content = conference.Content;
                                            try
                                            {
                                                // An existing sequence is incremented, so "3"
                                                // becomes "4". A missing or empty value throws on
                                                // purpose, and a non-numeric value throws from
                                                // int.Parse. Either way control reaches the catch
                                                // block, which treats the record as new.
                                                content["pv_sequence"] = content["pv_sequence"] is { Length: > 0 } s
                                                    ? int.Parse(s) + 1 + "" : throw new Exception("sequence not specified");
                                            }
                                            catch
                                            {
                                                // The record is initialised as new: the sequence
                                                // restarts at "0", a fresh idstat GUID is written in
                                                // braces format, the pin is stored, and GeneralInfo
                                                // is flagged so the first mailing carries the full
                                                // details.
                                                updateState = UpdateFlags.GeneralInfo;
                                                Log.LogTrace("Schedules conference sequence is set to 0");
                                                content["pv_sequence"] = "0";
                                                content["idstat"] = Guid.NewGuid().ToString("B");
                                                content["pin"] = message.ConferencePIN;
                                            }
                                            // These three lists are filled on every path before
                                            // use, either from the request or from the stored
                                            // content, so later set operations never see null.
                                            IEnumerable<Participant>? internalModerators = null;
                                            IEnumerable<Participant>? internalParticipants = null;
                                            IEnumerable<Participant>? externalParticipants = null;

                                            // Each optional field follows the same rule. A null
                                            // request value keeps the stored one, and a supplied
                                            // value is written to content. GeneralInfo is flagged
                                            // only when the new value differs from the value the
                                            // conference currently holds.
                                            if (message.Name != null)
                                            {
                                                content["name"] = message.Name;
                                                if (message.Name != conference["name"])
                                                {
                                                    updateState |= UpdateFlags.GeneralInfo;
                                                }
                                            }

                                            if (message.StartAtUTC != null)
                                            {
                                                content["startat"] = message.StartAtUTC;
                                                if (message.StartAtUTC != conference["startat"])
                                                {
                                                    updateState |= UpdateFlags.GeneralInfo;
                                                }
                                            }

                                            {
                                                // The caller must resolve to an Extension. Otherwise
                                                // the exception is caught below and returned as
                                                // ExceptionOccured.
                                                using var client = PhoneSystem.Root.GetDNByNumber(clientInfo.UserID) as Extension ?? throw new Exception("client's Extension doesn't exist");
                                                {
                                                    HashSet<string>? disallow = null;
                                                    // In single group mode, the numbers of all members
                                                    // of the caller's non-favourite groups are collected
                                                    // into a set. That set is handed to every
                                                    // participant-list parse below. Outside that mode,
                                                    // null is passed instead.
                                                    if (IsSingleGroupMode)
                                                    {
                                                        disallow = new HashSet<string>(client.Groups
                                                            .Where(x => !x.IsFavorite())
                                                            .SelectMany(x => x.Members)
                                                            .Select(x => x.Number));
                                                    }

                                                    if (message.Moderators != null)
                                                    {
                                                        internalModerators = ListOfInternalParticipants(message.Moderators, disallow);
                                                        // Moderators are stored as a comma-joined list, and
                                                        // a difference from the stored target raises the
                                                        // Moderators flag. When the request leaves
                                                        // moderators out, the stored target is parsed
                                                        // instead.
                                                        content["target"] = string.Join(",", Moderators(message.Moderators));
                                                        if (content["target"] != conference["target"])
                                                        {
                                                            updateState |= UpdateFlags.Moderators;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        internalModerators = ListOfInternalParticipants(content["target"], disallow);
                                                    }
                                                    // At least one resolvable moderator is required. The
                                                    // first one becomes the organizer below, and First()
                                                    // would throw on an empty list.
                                                    if (!internalModerators.Any())
                                                    {
                                                        acknowledge = Acknowledges.WebMeetingInvalidOrganizer;
                                                        goto SendReply;
                                                    }

                                                    if (message.ExternalNumberOfConference != null)
                                                    {
                                                        content["numbertocall"] = message.ExternalNumberOfConference;
                                                        if (message.ExternalNumberOfConference != conference["numbertocall"])
                                                        {
                                                            updateState |= UpdateFlags.GeneralInfo;
                                                        }
                                                    }

                                                    if (message.InternalParticipants != null)
                                                    {
                                                        internalParticipants = ListOfInternalParticipants(message.InternalParticipants, disallow);
                                                        // Internal participants are stored as the numbers of
                                                        // the parsed list rather than the raw request text.
                                                        // A difference from the stored value raises the
                                                        // InternalParticipants flag.
                                                        content["internalparticipants"] = string.Join(",", internalParticipants.Select(x=>x.Number));
                                                        if (content["internalparticipants"] != conference["internalparticipants"])
                                                        {
                                                            updateState |= UpdateFlags.InternalParticipants;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        internalParticipants = ListOfInternalParticipants(content["internalparticipants"], disallow);
                                                    }

                                                    if (message.CallToExternalNumbers != null)
                                                    {
                                                        try
                                                        {
                                                            // A number is accepted when it is all digits, or "+"
                                                            // followed by digits. For example, "+49 301,
                                                            // 555,abc" becomes "+49301" and "555" once spaces
                                                            // are removed. Duplicates collapse in the HashSet.
                                                            // This field never changes updateState, and any
                                                            // exception leaves the stored value untouched.
                                                            static bool IsPhoneNumber(string str) => (str.StartsWith('+') && str[1..].All(char.IsAsciiDigit)) || str.All(char.IsAsciiDigit);
                                                            var rdt = new HashSet<string>();
                                                            foreach (var number in message.CallToExternalNumbers.Replace(" ", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                                                                if (IsPhoneNumber(number))
                                                                    rdt.Add(number);
                                                            content["pv_call_to_external_numbers"] = string.Join(",", rdt);
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }

                                                    // Email addresses are stored as the raw request
                                                    // text, while the parsed list is used for mailing. A
                                                    // difference from the stored text raises the
                                                    // ExternalParticipants flag.
                                                    if (message.Emails != null)
                                                    {
                                                        externalParticipants = ListOfExternalEmails(message.Emails);
                                                        content["email"] = message.Emails;
                                                        if (content["email"] != conference["email"])
                                                        {
                                                            updateState |= UpdateFlags.ExternalParticipants;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        externalParticipants = ListOfExternalEmails(content["email"]);
                                                    }

                                                    if (message.Description != null)
                                                    {
                                                        content["description"] = message.Description;
                                                        if (message.Description != conference["description"])
                                                        {
                                                            updateState |= UpdateFlags.GeneralInfo;
                                                        }
                                                    }

                                                    if (message.EndAtUTC != null)
                                                    {
                                                        content["endat"] = message.EndAtUTC;
                                                        if (message.EndAtUTC != conference["endat"])
                                                        {
                                                            updateState |= UpdateFlags.GeneralInfo;
                                                        }
                                                    }

                                                    // Unlike the other fields, calendar type is
                                                    // rewritten on every update, and it falls back to
                                                    // Sollavex when the request leaves it out. Only Sollavex
                                                    // schedules get emails sent by this handler.
                                                    content["pv_calendar_type"] = message.CalendarType is { } v
                                                        ? v.ToString()
                                                        : CalendarServiceType.Sollavex.ToString();

                                                    // DisableUserInteractions true is stored as "0", and
                                                    // anything else as "1". The get handler maps "0"
                                                    // back to true.
                                                    content["interaction"] = message.DisableUserInteractions == true ? "0" : "1";
                                                    Statistics? externalConference = null;
                                                    // An audio link is generated only when content has
                                                    // none. Each loop pass disposes the previous lookup
                                                    // and draws a new 10-character uppercase value. It
                                                    // stops at the first value whose S_WEBSITELINK
                                                    // lookup has ID 0, meaning unused.
                                                    // externalConference then holds that empty record,
                                                    // and it stays null when a link already existed.
                                                    if (!content.TryGetValue("pv_audio_link", out var externalConferenceLink) || string.IsNullOrEmpty(externalConferenceLink))
                                                    {
                                                        do
                                                        {
                                                            externalConference?.Dispose();
                                                            externalConferenceLink = GenericUtilsNet.PasswordGenerator.GenerateRandomPassword(10, 10, GenericUtilsNet.PasswordGenerationOptions.AllCharactersUpper);
                                                            externalConference = PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", externalConferenceLink);
                                                        }
                                                        while (externalConference.ID != 0);
                                                        content["pv_audio_link"] = externalConferenceLink;
                                                    }
                                                    // Disposes the link record when done, and using
                                                    // accepts null when no new link was made.
                                                    using (externalConference)
                                                    {
                                                        // The first moderator is treated as the organizer.
                                                        // The email text and subject start empty so they
                                                        // have a value whatever the callback does, and the
                                                        // composed text is stored on the schedule.
                                                        var moderator = internalModerators.First();
                                                        string emailText = "";
                                                        string emailSubject = "";
                                                        ObjectModel.InvokeOnDNType<Extension>(moderator.Number, x => ComposeEmailText(content, out emailText, out emailSubject, false, x));
                                                        content["emailtext"] = emailText;

                                                        var fromAddress = MailServerFromAddress;
                                                        content["pv_organizer_name"] = moderator.Name;
                                                        // A moderator without an email address is shown as
                                                        // organizer with the mail server's from-address.
                                                        content["pv_organizer_email"] = string.IsNullOrEmpty(moderator.Email) ? fromAddress : moderator.Email;

                                                        // Builds de-duplicated, non-empty email sets and
                                                        // gives each address one role. For example,
                                                        // moderators {a,b}, internal {b,c} and external
                                                        // {c,d} give: external minus internal {d},
                                                        // moderators intersected with internal {b}, internal
                                                        // minus moderators {c}. The result is b,c,d. Only
                                                        // moderators also listed as internal participants
                                                        // stay in the moderator set.
                                                        var moderatorsEmails = new HashSet<string>(internalModerators.Select(x => x.Email).Where(x => !string.IsNullOrEmpty(x)));
                                                        var internalParticipantsEmails = new HashSet<string>(internalParticipants.Select(x => x.Email).Where(x => !string.IsNullOrEmpty(x)));
                                                        var externalParticipantsEmails = new HashSet<string>(externalParticipants.Select(x => x.Email).Where(x => !string.IsNullOrEmpty(x)));

                                                        externalParticipantsEmails.ExceptWith(internalParticipantsEmails);
                                                        moderatorsEmails.IntersectWith(internalParticipantsEmails);
                                                        internalParticipantsEmails.ExceptWith(moderatorsEmails);
                                                        externalParticipantsEmails.ExceptWith(moderatorsEmails);

                                                        // This is the full current distribution list. It is
                                                        // saved as pv_sent_to and becomes the "old" list on
                                                        // the next update.
                                                        var sentTo = string.Join(",", moderatorsEmails.Union(internalParticipantsEmails.Union(externalParticipantsEmails)));

                                                        Log.LogDebug("New schedule distribution list: {Value}", sentTo);

                                                        Participant[] cancel = [];
                                                        // When a previous list exists, addresses on it but
                                                        // not on the new list get a cancellation. For
                                                        // example, an old list {b,c,e} against a new list
                                                        // {b,c,d} cancels only e.
                                                        if (content.TryGetValue("pv_sent_to", out var oldSentTo))
                                                        {
                                                            Log.LogDebug("Old schedule distribution list: {Value}", oldSentTo);
                                                            var oldSentToEmails = new HashSet<string>(oldSentTo.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries));
                                                            var cancelledParticipantsEmails = new HashSet<string>(oldSentToEmails);
                                                            cancelledParticipantsEmails.ExceptWith(moderatorsEmails);
                                                            cancelledParticipantsEmails.ExceptWith(internalParticipantsEmails);
                                                            cancelledParticipantsEmails.ExceptWith(externalParticipantsEmails);

                                                            var cancelledParticipantsEmailsStr = string.Join(",", cancelledParticipantsEmails);
                                                            Log.LogDebug("Cancelled schedule distribution list: {Value}", cancelledParticipantsEmailsStr);
                                                            cancel = ListOfExternalEmails(cancelledParticipantsEmailsStr);

                                                            // External recipients already mailed are skipped
                                                            // unless moderators changed. Unless the only flag is
                                                            // GeneralInfo, every earlier recipient is skipped,
                                                            // so only newcomers are mailed. This also holds when
                                                            // nothing changed. With GeneralInfo alone,
                                                            // moderators and internal recipients on the list are
                                                            // all mailed again.
                                                            if ((updateState & UpdateFlags.Moderators) != UpdateFlags.Moderators)
                                                                externalParticipantsEmails.ExceptWith(oldSentToEmails);
                                                            if (updateState != UpdateFlags.GeneralInfo)
                                                            {
                                                                moderatorsEmails.ExceptWith(oldSentToEmails);
                                                                internalParticipantsEmails.ExceptWith(oldSentToEmails);
                                                                externalParticipantsEmails.ExceptWith(oldSentToEmails);
                                                            }
                                                        }

                                                        // The new list is saved only after the old one has
                                                        // been read for the comparison above. The version
                                                        // parameter is stamped once, when the record is
                                                        // created.
                                                        content["pv_sent_to"] = sentTo;
                                                        if (conference.ID == 0)
                                                            content["pv_version"] = PhoneSystem.Root.GetParameterValue("WEBMEETING_VERSION");

                                                        // Assigning content and calling update() persists
                                                        // the schedule. This happens before emails are sent,
                                                        // so a mailing failure still leaves the saved record
                                                        // in place.
                                                        conference.Content = content;
                                                        conference.update();

                                                        // A link record created in this call is filled in
                                                        // and saved. pv_dn joins the gateway dial code and
                                                        // the PIN, so a code of 77 with PIN 123456 gives
                                                        // 77123456.
                                                        if (externalConference != null)
                                                        {
                                                            externalConference["pv_dn"] = PhoneSystem.Root.GetParameterValue("DIALCODECONFGATEWAY") + message.ConferencePIN;
                                                            externalConference["pv_chat_enabled"] = "false";
                                                            externalConference["pv_calls_enabled"] = "true";
                                                            externalConference["pv_def_record"] = "false";
                                                            externalConference["pv_communication_options"] = "2";
                                                            externalConference["pv_hidden"] = "true";
                                                            externalConference.update();
                                                        }

                                                        // The participant objects are filtered to those
                                                        // whose email survived the set operations. Anyone
                                                        // without an email address is therefore never
                                                        // mailed.
                                                        if (content["pv_calendar_type"] == CalendarServiceType.Sollavex.ToString())
                                                        {
                                                            var moderParticipants = internalModerators.Where(x => moderatorsEmails.Contains(x.Email)).ToArray();
                                                            var intParticipants =  internalParticipants.Where(x => internalParticipantsEmails.Contains(x.Email)).ToArray();
                                                            var extParticipants = externalParticipants.Where(x => externalParticipantsEmails.Contains(x.Email)).ToArray();
                                                            SendEmail(updateState, conference, moderParticipants, intParticipants, extParticipants, cancel, false);
                                                        }

                                                        acknowledge = Acknowledges.Success($"Conference schedule has been created: PIN '{message.ConferencePIN}' at {(conference["startat"])} UTC");
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                acknowledge = Acknowledges.ConferenceAccessDenied;
                            }
                        }
                    // This is the common exit for the early rejections. Jumping here leaves the
                    // using scope, which disposes the conference lookup.
                    SendReply:;
                    }
                    catch (Exception e)
                    {
                        // Any exception from lookup, parsing, saving or mailing becomes an
                        // ExceptionOccured reply instead of propagating to the caller.
                        Log.LogException(e);
                        acknowledge = Acknowledges.ExceptionOccured(e);
                    }
                }
                else
                {
                    // Reached when the PIN fails the digit and length rule, before any lookup is
                    // made.
                    acknowledge = Acknowledges.ConferenceInvalidPin(message.ConferencePIN);
                }
                return Task.FromResult<IExtensible>(acknowledge);
            }

            /// <summary>
            /// Returns a schedule only when the id and PIN match and the caller is a moderator. The
            /// reply reuses the upsert message so a client can edit it and send it back.
            /// </summary>
            public Task<IExtensible> processRequestGetConferenceScheduleCallback(RequestGetConferenceSchedule message, CallbackArgs args)
            {
                var clientInfo = args.Client;
                var err = ClientManager.IsRequestValid(args, message, out IExtensible msg2Reply);
                if (!err)
                    return Task.FromResult(msg2Reply);

                // Both an id and a caller identity are required before any lookup is made.
                if (!message.Id.HasValue)
                {
                    return Task.FromResult<IExtensible>(Acknowledges.InvalidValue(nameof(message.Id), "value must be specified"));
                }

                if (clientInfo.UserID == null)
                {
                    return Task.FromResult<IExtensible>(Acknowledges.OperationFailed());
                }

                try
                {
                    // The schedule comes from the object cache by id. A missing entry is answered
                    // the same way as a PIN mismatch.
                    var conference = ObjectModel.GetCachedObject<Statistics, ScheduledConfObject>(Entity<Statistics, ScheduledConfObject>.EntityType, message.Id.Value);
                    if (conference == null || conference["pin"] != message.PinCode)
                    {
                        return Task.FromResult<IExtensible>(Acknowledges.ConferencePinAndIdDoesNotMatch(message.PinCode, message.Id));
                    }
                    {
                        if (!ClientIsModerator(conference, clientInfo))
                        {
                            return Task.FromResult<IExtensible>(Acknowledges.ConferenceAccessDenied);
                        }
                        // Stored fields are copied into the upsert shape, and
                        // DisableUserInteractions is true exactly when interaction is "0".
                        // DeleteSchedule is false so that sending the reply back does not delete.
                        RequestUpsertScheduledConference reply = new()
                        {
                            ConferencePIN = conference["pin"],
                            Description = conference["description"],
                            DisableUserInteractions = conference["interaction"] == "0",
                            EmailBody = conference["emailtext"],
                            Emails = conference["email"],
                            EndAtUTC = conference["endat"],
                            ExternalNumberOfConference = conference["numbertocall"],
                            Id = conference.GetHashCode(),
                            Moderators = conference["target"],
                            Name = conference["name"],
                            StartAtUTC = conference["startat"],
                            InternalParticipants = conference["internalparticipants"],
                            CallToExternalNumbers = conference["pv_call_to_external_numbers"],
                            DeleteSchedule = false
                        };
                        // When the stored calendar type does not parse, ct keeps the enum's
                        // default value, and that value is returned.
                        Enum.TryParse<CalendarServiceType>(conference["pv_calendar_type"], out var ct);
                        reply.CalendarType = ct;
                        
                        // Web-meeting details are attached only for the organizer. A
                        // deserialization failure is logged and the reply is still returned, just
                        // without webMeetingScheduleState.
                        var meetingObj = conference["pv_meeting_objects"];
                        if (!string.IsNullOrWhiteSpace(meetingObj))
                        {
                            try
                            {
                                var m = Deserialize(meetingObj);
                                if (m != null)
                                {
                                    if (m.Organizer != null && m.Organizer.Extension == clientInfo.UserID)
                                    {
                                        reply.webMeetingScheduleState = MeetingObjToWebMeetingState(m, conference, WebMeetingRole.Organizer);
                                    }
                                }
                            }
                            catch (Exception er)
                            {
                                Log.LogException(er);
                            }
                        }

                        return Task.FromResult<IExtensible>(reply);
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return Task.FromResult<IExtensible>(Acknowledges.ExceptionOccured(e));
                }
            }

            /// <summary>
            /// Proposes a fresh PIN with default values but saves nothing. The client must send the
            /// result to the upsert handler to create the schedule.
            /// </summary>
            public Task<IExtensible> processRequestCreateConferenceScheduleTemplateCallback(RequestCreateConferenceScheduleTemplate msg, CallbackArgs args)
            {
                var client = args.Client;
                var err = ClientManager.IsRequestValid(args, msg, out var r);
                if (err == false)
                    return Task.FromResult(r);

                try
                {
                    Statistics? stat = null;
                    string thePin = "";
                    // Makes up to 20 attempts, continuing while no lookup exists yet or the drawn
                    // PIN is already taken. GetInt32(100000, 1000000) excludes the upper bound, so
                    // every PIN has exactly six digits.
                    for (int n = 0; n < 20 && (stat == null || stat.ID != 0); n++)
                    {
                        stat?.Dispose();
                        thePin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                        stat = ClientManager.phonesystem.CreateStatistics("S_SCHEDULEDCONF", thePin);
                    }
                    try
                    {
                        // If all attempts hit existing PINs, the request fails. The finally block
                        // disposes the last lookup on both paths, because only the PIN string is
                        // needed afterwards.
                        if (stat == null || stat.ID != 0)
                            return Task.FromResult<IExtensible>(Acknowledges.CannotGeneratePin);
                    }
                    finally { stat?.Dispose(); }
                    {
                        // The defaults are built from the caller's own extension. The caller
                        // becomes moderator and email recipient, the start is now in UTC and the
                        // end one hour later, so 14:30:00 gives 15:30:00. DisableUserInteractions
                        // true means the upsert handler would store interaction as "0".
                        r = ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, initiator =>
                        {
                            if (initiator != null)
                            {
                                var now = DateTime.UtcNow;
                                return new RequestUpsertScheduledConference
                                {
                                    ConferencePIN = thePin
                                    ,
                                    Description = ""
                                    ,
                                    DisableUserInteractions = true
                                    ,
                                    EmailBody = ""
                                    ,
                                    Emails = initiator.EmailAddress
                                    ,
                                    EndAtUTC = (now + TimeSpan.FromHours(1)).ToString("yyyy-MM-dd HH\\:mm\\:ss")
                                    ,
                                    ExternalNumberOfConference = ClientManager.phonesystem.GetParameterValue("CONFERENCEMAINNUMBER") ?? ""
                                    ,
                                    Moderators = client.UserID
                                    ,
                                    Name = ""
                                    ,
                                    InternalParticipants = ""
                                    ,
                                    StartAtUTC = now.ToString("yyyy-MM-dd HH\\:mm\\:ss")
                                    ,

                                    DeleteSchedule = false
                                };
                            }
                            else
                            {
                                // A caller number that does not resolve to an extension yields
                                // ExtensionNotFound, with "null" substituted when there is no user
                                // id.
                                Log.LogError("Cannot initialize template of scheduled conference. User {UserId} is not found", client.UserID);

                                return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                            }
                        });
                        // A null result from the invocation becomes OperationFailed, so the caller
                        // always receives a reply.
                        r ??= Acknowledges.OperationFailed();
                        return Task.FromResult(r);
                    }
                }
                catch (Exception err2)
                {
                    Log.LogException(err2);
                    return Task.FromResult<IExtensible>(Acknowledges.ExceptionOccured(err2));
                }
            }
        }
    }
}
