/*
 * Sends meeting invitations and cancellations by email with calendar attachments, and answers two
 * client requests: saving a meeting session report and paging through an organizer's meeting
 * history. The bulk invite and cancel methods start a background task and return at once. That
 * task mails the organizer, then the participants, then the public participants when waiting is
 * allowed. A participant whose extension is a queue is expanded into one mail per distinct manager
 * or agent address. Each recipient's failure is caught and logged on its own, so the rest of the
 * batch still goes out. The report handler updates or inserts a meetingsession row, and the
 * history handler first reads a last-modified time and then runs a filtered, paged query over
 * schedconf_details.
 */
using ProtoBuf;
using SOLLAVEX.Configuration;
using Npgsql;
using MyPhone.Notifications;
using System.Linq;
using System;
using System.Text;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.PBXAPI;
using Microsoft.Extensions.Options;
using GenericUtilsNet;
using System.Data;
using System.Net.Http.Headers;
using System.Globalization;
using Wm.PortalServer;
using Wm.Statistics;
using System.Collections.Generic;
using _BRIVOLIA.Mail;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using DateTime = System.DateTime;
using LoggerNet;

namespace MyPhoneServer.Common
{
    static internal partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Fire-and-forget: the caller gets no task, completion or error back. Everything runs
            /// inside the Task.Run lambda, whose outer catch logs anything the per-recipient
            /// wrappers let through, such as a null Participants list.
            /// </summary>
            private static void SendInviteToAll(MeetingObj meeting, Statistics stat)
            {
                _ = Task.Run(async () =>
                {
                    using (TimingLogger.Measure($"CallbackImpl/SendInviteToAll", log: Log))
                    {
                        try
                        {
                            // A missing MeetingLinkExpire stops the whole batch before any mail is
                            // sent, including the organizer's.
                            if (meeting.MeetingParams!.MeetingLinkExpire is not DateTime expire)
                            {
                                Log.LogError("Unexpected null in MeetingLinkExpire");
                                return;
                            }
                            // The explicit null picks the four-argument overload directly. The
                            // organizer is never expanded as a queue and is mailed at their own
                            // Email. That overload catches its own exceptions, so a failure here
                            // does not stop the loops below.
                            await SendInviteToParticipant(meeting, stat.Content, meeting.Organizer!, null);
                            foreach (var participant in meeting.Participants!)
                            {
                                // The three-argument overload checks whether the participant's
                                // extension is a queue and fans out to its members' addresses.
                                await SendInviteToParticipant(meeting, stat.Content, participant);
                            }
                            // Public participants are mailed only when AllowWaiting is exactly
                            // true. Both false and null skip them.
                            if (meeting.InviteOptions!.AllowWaiting == true)
                            {
                                foreach (var participant in meeting.PublicParticipants!)
                                {
                                    await SendInviteToParticipant(meeting, stat.Content, participant);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                        }
                    }
                });
            }

            /// <summary>
            /// Mirrors SendInviteToAll, including the background task, the expiry guard and the
            /// recipient order. Every call passes cancelEntireEvent as true, so the attachment is
            /// built from CancelFooterAll instead of CancelFooter.
            /// </summary>
            private static void SendCancelToAll(MeetingObj meeting, Statistics stat)
            {
                _ = Task.Run(async () =>
                {
                    using (TimingLogger.Measure($"CallbackImpl/SendCancelToAll", log: Log))
                    {
                        try
                        {
                            if (meeting.MeetingParams!.MeetingLinkExpire is not DateTime expire)
                            {
                                Log.LogError("Unexpected null in MeetingLinkExpire");
                                return;
                            }
                            // Unlike the invite path, the bool fourth argument binds to the
                            // queue-expanding overload. An organizer whose extension is a queue is
                            // therefore fanned out to its members.
                            await SendCancelToParticipant(meeting, stat.Content, meeting.Organizer!, true);
                            foreach (var participant in meeting.Participants!)
                            {
                                await SendCancelToParticipant(meeting, stat.Content, participant, true);
                            }
                            if (meeting.InviteOptions!.AllowWaiting == true)
                            {
                                foreach (var participant in meeting.PublicParticipants!)
                                {
                                    await SendCancelToParticipant(meeting, stat.Content, participant, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                        }
                    }
                });
            }

            /// <summary>
            /// Only managers and agents whose DN is an Extension with a non-empty EmailAddress
            /// contribute. The HashSet merges duplicates, so someone who is both manager and agent
            /// gets one mail. A queue with no such members yields an empty set, and callers then
            /// send nothing at all rather than falling back to the participant's own address.
            /// </summary>
            private static HashSet<string> GetQueueEmails(Queue q)
            {
                var result = new HashSet<string>();
                result.UnionWith(q.QueueManagers.Select(x => x.DN).OfType<Extension>().Where(x => !string.IsNullOrEmpty(x.EmailAddress)).Select(x => x.EmailAddress!));
                result.UnionWith(q.QueueAgentsSet.Select(x => x.DN).OfType<Extension>().Where(x => !string.IsNullOrEmpty(x.EmailAddress)).Select(x => x.EmailAddress!));
                return result;
            }

            /// <summary>
            /// Collects DN numbers of managers and/or agents depending on the flags. Both false
            /// gives an empty set. Unlike GetQueueEmails, DNs of any type are included here.
            /// </summary>
            private static HashSet<string> GetQueueExtNumbers(Queue q, bool includeManagers, bool includeAgents)
            {
                var result = new HashSet<string>();
                if (includeManagers)
                    result.UnionWith(q.QueueManagers.Select(x => x.DN.Number));
                if (includeAgents)
                    result.UnionWith(q.QueueAgentsSet.Select(x => x.DN.Number));
                return result;
            }

            private static async ValueTask SendInviteToParticipant(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant)
            {
                // The lambda returns an address set only for a Queue DN and null otherwise. A null
                // result routes to a single mail to the participant's own Email.
                var ret = participant.Extension!.InvokeOnDNType(dn => dn is Queue q ? GetQueueEmails(q) : null);
                if (ret != null)
                {
                    foreach (var x in ret)
                    {
                        // Each queue address gets its own mail, but the name, key and template
                        // parameters still come from the same queue participant.
                        await SendInviteToParticipant(meeting, stat, participant, x);
                    }
                }
                else
                {
                    await SendInviteToParticipant(meeting, stat, participant, null);
                }
            }

            /// <summary>
            /// Fixes the template to WEBMEETING and swallows exceptions, so one failed recipient
            /// does not end the loop that calls it.
            /// </summary>
            private static async Task SendInviteToParticipant(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant, string? emailToSend)
            {
                try
                {
                    await SendInviteToParticipant(participant, meeting, emailToSend, stat, "WEBMEETING");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }

#if !MYPHONESERVER // second copy: the invitation mail is sent by SendInviteToParticipant in ClientManager.InviteAndContactOrder.cs (same parameters, other order)
            private static async Task SendInviteToParticipant(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant, string? emailToSend, string mailTemplateParam)
            {
                // A queue member address passed in wins over the participant's own Email.
                var email = emailToSend ?? participant.Email;

                // Template placeholders are resolved per parameter by ComposeInviteEmailText. The
                // .ics attachment is built from the meeting and the statistics content. The group
                // number comes from the meeting's PBXGroup, with no participant DTO supplied.
                await MailTemplateSender.SendTemplateMail
                (
                    mailTemplateParam,
                    MailServerFromAddress,
                    participant.Name!,
                    email!,
                    participant.Extension!,
                    parameter => WmMailStrings.ComposeInviteEmailText(meeting, stat, participant, parameter),
                    MailTemplateSender.GetPrimaryGroupNumber((ParticipantDTO?)null, meeting.PBXGroup?.Number),
                    attachments: new List<_BRIVOLIA.Mail.Attachment> { ConferenceUtils.CreateConference(meeting, stat) }
                );
            }
#endif

            /// <summary>
            /// Sends one invitation, to the organizer only, for a quick private-room meeting. The
            /// calendar entry starts five minutes from now and lasts an hour. It returns silently
            /// when the organizer has no email or no WEBMEETING template exists, and it logs rather
            /// than throws on any error.
            /// </summary>
            private static void SendInviteForPrivateRoom(RequestWebMeetingPrivateRoom message, MeetingObj quickMeeting)
            {
                try
                {
                    // CR is removed and LF becomes a space, so a multi-line name stays on one line
                    // as the sender display name.
                    var organizer = quickMeeting.Organizer?.Name?.Replace("\r", "").Replace("\n", " ") ?? "";
                    var emailAddress = quickMeeting.Organizer?.Email;
                    if (emailAddress == null)
                    {
                        return;
                    }
                    // The ICS_METHOD system parameter can replace the calendar METHOD value. When
                    // it is unset, REQUEST is used.
                    var ICS_METHOD = PhoneSystem.Root.GetParameterValue("ICS_METHOD") ?? "REQUEST";

                    var message2 = new StringBuilder();
                    message2.AppendFormat(null, WmIcsStrings.UpdateHeader, ICS_METHOD);
                    message2.AppendFormat(null, WmIcsStrings.OrganizerFormat, MailServerFromAddress);

                    // Called at 10:00 UTC, this gives a 10:05 start and an 11:05 end. The same
                    // startAt feeds the %%STARTTIME%% placeholder, so the mail text and the
                    // attachment agree.
                    var startAt = DateTime.UtcNow.AddMinutes(5);
                    var endAt = DateTime.UtcNow.AddMinutes(60 + 5);

                    // The event description passed to the footer is always empty for private
                    // rooms.
                    var body = "";

                    // Format arguments in order: stamp time, start, end, the title with line
                    // breaks flattened, the organizer's join URL, the empty body, a new GUID in
                    // braces format created on every call, and sequence "0".
                    message2.AppendFormat(null, WmIcsStrings.UpdateFooter, DateTime.UtcNow, startAt, endAt, message.MeetingTitle.Replace("\r", "").Replace("\n", " "), GetWebMeetingUrls(null, "join", message.OrganizerKey!).Item1, body, Guid.NewGuid().ToString("B"), "0");

                    // This may be null when the organizer has no extension or it is not found. In
                    // that case the system-wide template and no group number are used. A non-null
                    // DN is disposed in the finally below.
                    var organizerDN = PhoneSystem.Root.GetDNByNumber(quickMeeting.Organizer?.Extension);
                    try
                    {
                        // The language override only affects how %%STARTTIME%% is formatted.
                        var lang = organizerDN?.GetPropertyValue("LANGUAGE_OVERRIDE");

                        // The organizer-level WEBMEETING template is tried first, and the system
                        // root template is the fallback.
                        var template = (organizerDN != null
                            ? MailTemplateFuncs.GetMailTemplate(organizerDN, "WEBMEETING")
                            : null) ?? MailTemplateFuncs.GetMailTemplate(PhoneSystem.Root, "WEBMEETING");
                        if (template == null)
                            return;

                        // Both marked blocks are cut from the raw template text before it is
                        // parsed as XML.
                        template = MailTemplateSender.RemoveMarkedBlock(template, "%%IF_ORGANIZER_START%%", "%%IF_ORGANIZER_END%%");
                        template = MailTemplateSender.RemoveMarkedBlock(template, "%%IF_MIXED_START%%", "%%IF_MIXED_END%%");

                        var xdoc = SafeXDocument.Parse(template);
                        // Subject and body resolve placeholders through the same
                        // GetParameterForPrivateRoom mapping with identical arguments.
                        string subject = MailTemplateSender.GetSubject(xdoc, x => GetParameterForPrivateRoom(x, message, quickMeeting, startAt, lang));

                        var emailBody = MailTemplateSender.GetEncodedBody(xdoc, x => GetParameterForPrivateRoom(x, message, quickMeeting, startAt, lang));
                        var group = organizerDN?.GetPrimaryGroup();

                        Log.LogTrace("Sending invite for private room to {EmailToSend}.", emailAddress);
                        try
                        {
                            // The synchronous send uses the organizer's own address as both
                            // recipient and reply-to. HTML mode is chosen by a case-sensitive
                            // search for the literal <html> tag in the rendered body. A send
                            // failure is only logged as a warning.
                            InjectionVariables.MailSenderService!.SendMail(new SollavexMessage
                            {
                                Recipient = emailAddress,
                                Body = emailBody,
                                Subject = subject,
                                ReplyTo = emailAddress,
                                IsBodyHtml = emailBody.Contains(@"<html>"),
                                DisplayName = organizer,
                                Attachments = new[] { ConferenceUtils.CreateConference(message2.ToString()) },
                                GroupNumber = group?.Number
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning("Failed to send mail: {Exception}", ex);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the inner try, including the early return when
                        // no template is found.
                        organizerDN?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }

            /// <summary>
            /// Maps one template placeholder to its text for the private-room mail. Unknown
            /// placeholders become an empty string. %%PARTICIPANTNAME%% returns the organizer's
            /// name because the organizer is the only recipient.
            /// </summary>
            private static string GetParameterForPrivateRoom(string prm, RequestWebMeetingPrivateRoom message, MeetingObj quickMeeting, DateTime startAt, string? lang)
            {
                if (prm == "%%MEETINGTITLE%%")
                {
                    return message.MeetingTitle;
                }
                else if (prm == "%%STARTTIME%%")
                {
                    return startAt.ToString("F", MailTemplateFuncs.GetMyCulture(lang));
                }
                else if (prm == "%%NOTES%%")
                {
                    return "";
                }
                else if (prm == "%%DURATION%%")
                {
                    // Yields "01:00:00", which matches the 60-minute gap between startAt and
                    // endAt.
                    return TimeSpan.FromMinutes(60).ToString();
                }
                else if (prm == "%%ORGANIZERNAME%%")
                {
                    return quickMeeting.Organizer?.Name ?? "";
                }
                else if (prm == "%%ORGANIZEREMAIL%%")
                {
                    return quickMeeting.Organizer?.Email ?? "";
                }
                else if (prm == "%%OPENLINK%%")
                {
                    return message.OpenLink;

                }
                else if (prm == "%%PARTICIPANTNAME%%")
                {
                    return quickMeeting.Organizer?.Name ?? "";
                }
                else if (prm == "%%JOINURL%%")
                {
                    // Uses an empty key when OrganizerKey is null, whereas the attachment built
                    // earlier passes OrganizerKey with a null-forgiving operator.
                    return GetWebMeetingUrls(null, "join", message.OrganizerKey ?? "").Item1;
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Same queue fan-out as the invite path, with cancelEntireEvent passed through
            /// unchanged. There is no catch here. The inner overload below catches per address.
            /// </summary>
            private static async ValueTask SendCancelToParticipant(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant, bool cancelEntireEvent = false)
            {
                var ret = participant.Extension!.InvokeOnDNType(dn => dn is Queue q ? GetQueueEmails(q) : null);
                if (ret != null)
                {
                    foreach (var x in ret)
                    {
                        await SendCancelToParticipant(meeting, stat, participant, x, cancelEntireEvent);
                    }
                }
                else
                {
                    await SendCancelToParticipant(meeting, stat, participant, null, cancelEntireEvent);
                }
            }

            /// <summary>
            /// Mails one cancellation with a METHOD:CANCEL attachment, but only for a meeting whose
            /// start is still in the future. A missing startat, endat, idstat or pv_sequence key
            /// throws from the dictionary indexer and is logged by the outer catch.
            /// </summary>
            private static async Task SendCancelToParticipant(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant, string? email, bool cancelEntireEvent = false)
            {
                try
                {
                    // The text is read as UTC, for example "yyyy-MM-dd 14:30:00" becomes 14:30
                    // UTC. ToUniversalTime then turns the result into a UTC-kind value.
                    if (!DateTime.TryParseExact(stat["startat"], "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var startAt))
                    {
                        // An unparsable start becomes now, which the past-meeting check below then
                        // rejects, so no cancel is sent.
                        startAt = DateTime.UtcNow;
                    }
                    else
                    {
                        startAt = startAt.ToUniversalTime();
                    }
                    // The check uses <=, so a meeting starting at this exact instant also counts
                    // as past.
                    if (startAt <= DateTime.UtcNow)
                    {
                        // never send a cancel for a past meeting
                        Log.LogTrace("Ignoring sending cancel email for the meeting in the past: {Value}", meeting.MeetingId);
                        return;
                    }
                    if (!DateTime.TryParseExact(stat["endat"], "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var endAt))
                    {
                        // An unparsable end falls back to the current time.
                        endAt = DateTime.UtcNow;
                    }
                    else
                    {
                        endAt = endAt.ToUniversalTime();
                    }
                    // An address taken from queue expansion is kept. Only a null one falls back to
                    // the participant's Email.
                    email ??= participant.Email;

                    var message = new StringBuilder();
                    // The calendar METHOD is fixed to CANCEL here, regardless of the ICS_METHOD
                    // parameter used for private-room invites.
                    message.Append("BEGIN:VCALENDAR\r\nPRODID:-//vendor.example//Web Meeting v.16//EN\r\nMETHOD:CANCEL\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\n");
                    message.AppendFormat(null, WmIcsStrings.CancelOrganizerFormat, MailServerFromAddress);
                    // The title's LF becomes a space, but the note's LF becomes the two-character
                    // \n escape used in iCalendar text. The join URL uses participant.Key, so
                    // every queue member address gets the queue participant's link. idstat and
                    // pv_sequence fill the last two format slots.
                    message.AppendFormat(null, cancelEntireEvent ? WmIcsStrings.CancelFooterAll : WmIcsStrings.CancelFooter, DateTime.UtcNow, startAt, endAt, meeting.MeetingParams?.MeetingTitle?.Replace("\r", "").Replace("\n", " "), GetWebMeetingUrls(stat, "join", participant.Key ?? "").Item1, meeting.MeetingParams?.Note?.Replace("\r", "").Replace("\n", "\\n"), stat["idstat"], stat["pv_sequence"]);

                    // When the composed text or subject is null, nothing is sent and nothing is
                    // logged.
                    var (plain, subject, groupNumber) = WmIcsStrings.ComposeCancelEmailText(meeting, stat, participant);
                    if (plain == null || subject == null)
                        return;

                    Log.LogTrace("Sending cancel request to {Email}.", email);
                    try
                    {
                        // Replies go to the organizer. CancellationToken.None means the send
                        // cannot be cancelled from here, and a failure is only logged as a
                        // warning.
                        await InjectionVariables.MailSenderService!.SendMailAsync(new SollavexMessage
                        {
                            Recipient = email,
                            Body = plain,
                            IsBodyHtml = MailTemplateSender.IsTemplateBodyHtml(plain),
                            ReplyTo = meeting.Organizer?.Email,
                            DisplayName = meeting.Organizer?.Name,
                            Subject = subject,
                            Attachments = new[] { ConferenceUtils.CancelConference(message.ToString()) },
                            GroupNumber = groupNumber
                        }, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("Failed to send mail: {Exception}", ex);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }

            /// <summary>
            /// Accepted only from WmBridge sessions that pass IsRequestValid, and it requires
            /// SessionId, MeetingId and MeetingRowId. Database errors are caught and logged inside
            /// each DB lambda, so the reply is Success even when the update or insert fails. Only a
            /// failure outside those lambdas returns ExceptionOccured.
            /// </summary>
            public async Task<IExtensible> processRequestPutWebMeetingReports2Callback(RequestPutWebMeetingReports2 message, CallbackArgs args)
            {
                if (args.Client.Session?.ClientType != ClientTypes.WmBridge)
                    return Acknowledges.NoPermission();
                if (!IsRequestValid(args, message, out var response))
                    return response;
                try
                {
                    if (string.IsNullOrEmpty(message.SessionId) || string.IsNullOrEmpty(message.MeetingId))
                    {
                        Log.LogWarning("Cannot process RequestPutWebMeetingReports");
                        // Missing session or meeting ids are answered with NoPermission, not with
                        // RequiredFieldIsEmpty.
                        return Acknowledges.NoPermission("SessionId or MeetingId is not specified in the request");
                    }
                    if (message.MeetingRowId is not int statRecordID)
                        return Acknowledges.RequiredFieldIsEmpty("MeetingRowId must be specified", nameof(message.MeetingRowId));
                    // The statistics record stays open across the awaited DB work because the
                    // insert path reads pv_meeting_objects from it.
                    using (var theStat = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", statRecordID))
                    {
                        if (theStat == null)
                        {
                            return Acknowledges.WebMeetingNotFound(statRecordID);
                        }
                        Log.LogTrace("wmu.RecordId={RecordId}, sessionId={SessionId}, meetingId={Value}", statRecordID, message.SessionId, message.MeetingId);

                        // With no organizer extension, only the report of an existing session row
                        // is replaced. If no row matches the meeting and session ids, nothing
                        // changes and the reply is still Success.
                        if (string.IsNullOrEmpty(message.OrganizerExtension))
                        {
                            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                            {
                                try
                                {
                                    using (var dbCommand = new NpgsqlCommand("update meetingsession set report=:report where meetingid=:meetingid and sessionid=:sessionid;", connDB))
                                    {
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("meetingid", message.MeetingId));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("sessionid", message.SessionId));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("report", message.Report));
                                        await dbCommand.PrepareAsync(token);
                                        await dbCommand.ExecuteCommandAsync(token);
                                    }
                                    // On this path the report notification fires after every
                                    // update, even when Report is empty.
                                    PhoneSystem.Root.NotifyParameterUpdate("WM_SEND_REPORTS");
                                }
                                catch (Exception ex)
                                {
                                    Log.LogException(ex);
                                }
                            });
                        }
                        else
                        {
                            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                            {
                                try
                                {
                                    using (var dbCommand = new NpgsqlCommand(@"insert into meetingsession (meetingid, sessionid, meetingtitle, organizer_extension, organizer_name, organizer_email, duration, bandwidth_up, bandwidth_down, participants, maxparticipants, invites, openlinks, recorded, mcu, meetingbegin, pv_meeting_objects, report) values
                    (:meetingid, :sessionid, :meetingtitle, :organizer_extension, :organizer_name, :organizer_email, :duration, :bandwidth_up, :bandwidth_down, :participants, :maxparticipants, :invites, :openlinks, :recorded, :mcu, :meetingbegin, :pv_meeting_objects, :report);", connDB))
                                    {
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("meetingid", message.MeetingId));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("sessionid", message.SessionId));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("meetingtitle", message.MeetingTitle));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("organizer_extension", message.OrganizerExtension));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("organizer_name", message.OrganizerName));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("organizer_email", message.OrganizerEmail));
                                        // Null numeric fields are stored as 0. Duration is in
                                        // seconds, so 125 is stored as 00:02:05.
                                        dbCommand.Parameters.Add(new NpgsqlParameter<TimeSpan>("duration", TimeSpan.FromSeconds(message.Duration ?? 0)));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("bandwidth_up", message.BandwidthUp ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("bandwidth_down", message.BandwidthDown ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("participants", message.Participants ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("maxparticipants", message.MaxParticipants ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("invites", message.Invites ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("openlinks", message.OpenLinks ?? 0));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<bool>("recorded", message.Recorded ?? false));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("mcu", message.Mcu));
                                        // A null MeetingBegin makes this cast throw. The lambda's
                                        // catch logs it, no row is inserted, and the caller still
                                        // gets Success. Local or Unspecified values are converted
                                        // to UTC as if they were local time.
                                        dbCommand.Parameters.Add(new NpgsqlParameter<DateTime>("meetingbegin", ((DateTime)message.MeetingBegin!).ToUniversalTime()));
                                        // Copies pv_meeting_objects from the S_SCHEDULEDCONF
                                        // record identified by MeetingRowId into the new session
                                        // row.
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pv_meeting_objects", theStat["pv_meeting_objects"]));
                                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("report", message.Report));
                                        await dbCommand.PrepareAsync(token);
                                        await dbCommand.ExecuteCommandAsync(token);
                                    }
                                    // On the insert path, the report notification fires only when
                                    // a non-empty report was stored.
                                    if (!string.IsNullOrEmpty(message.Report))
                                        PhoneSystem.Root.NotifyParameterUpdate("WM_SEND_REPORTS");
                                }
                                catch (Exception ex)
                                {
                                    Log.LogException(ex);
                                }
                            });
                        }
                    }
                    return Acknowledges.Success("WebMeeting was successfully updated");
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
            }

            /// <summary>
            /// Returns one page of the organizer's meetings from schedconf_details, matched on the
            /// Organizer Extension inside the JSON column. The caller's Mode picks the time filter
            /// and sort order. LastModified is filled only in the default mode.
            /// </summary>
            public async Task<IExtensible> processRequestGetMeetingDetailsCallback(RequestGetMeetingDetails message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var response))
                    return response;
                if (message.OrganizerExtension == null)
                    return Acknowledges.RequiredFieldIsEmpty("OrganizerExtension must be specified", nameof(message.OrganizerExtension));

                var result = new ResponseMeetingDetails();
                try
                {
                    await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                    {
                        using (var statementSW = new NpgsqlCommand("select max(begintime) from statistics where action='SCHEDULEDCONF' and successful=true and sourceno=@extension and pv_meeting_objects is not null", connDB))
                        using (var statementWM = new NpgsqlCommand(@"SELECT id, queue, begintime, endtime, (schedconf_detail::jsonb)->'MeetingParams' as MeetingParams, agents, reply_mode, reply_to_id, reminder_id, eng_type, statusname FROM schedconf_details 
WHERE (schedconf_detail::jsonb)->'Organizer'->>'Extension'=:extension", connDB))
                        {
                            using (new NpgsqlParameter<string>("extension", message.OrganizerExtension).AddTo(statementSW.Parameters))
                            {
                                using var dr = await statementSW.ExecuteReaderAsync(token);
                                // An aggregate query always returns one row. With no matching
                                // statistics the value is NULL, and LastModified stays null.
                                await dr.ReadAsync(token);
                                var t0 = dr.IsDBNull(0) ? (object?)null : dr.GetDateTime(0);
                                // The server time offset is subtracted from the stored begin time
                                // before it is returned.
                                result.LastModified = t0 == null ? (DateTime?)null : (((DateTime)t0) - ObjectModel.Server.ServerTimeOffset);
                            }
                            using (new NpgsqlParameter<string>("extension", message.OrganizerExtension).AddTo(statementWM.Parameters))
                            using (new NpgsqlParameter<int>("recCount", message.RecCount).AddTo(statementWM.Parameters))
                            using (new NpgsqlParameter<long>("recOffset", message.RecOffset).AddTo(statementWM.Parameters))
                            using (new NpgsqlParameter<string>("statusName", StatusConsts.Ok).AddTo(statementWM.Parameters))
                            {
                                // Before gives begintime < Time, After gives >= Time, Equal gives
                                // = Time with OK status, and More gives > Time with OK status.
                                // Each of these needs Time, and a null Time throws and is answered
                                // by the outer catch with ExceptionOccured.
                                switch (message.Mode)
                                {
                                    case Wm.Statistics.PortalConstants.WmHistoryTimeMode.Before:
                                        result.LastModified = null;
                                        statementWM.CommandText += " and begintime<:lastTime";
                                        statementWM.Parameters.Add(new NpgsqlParameter<DateTime>("lastTime", (DateTime)message.Time!));
                                        break;
                                    case Wm.Statistics.PortalConstants.WmHistoryTimeMode.After:
                                        result.LastModified = null;
                                        statementWM.CommandText += " and begintime>=:lastTime";
                                        statementWM.Parameters.Add(new NpgsqlParameter<DateTime>("lastTime", (DateTime)message.Time!));
                                        break;
                                    case Wm.Statistics.PortalConstants.WmHistoryTimeMode.Equal:
                                        result.LastModified = null;
                                        statementWM.CommandText += " and begintime=:lastTime and statstatus=:statusName";
                                        statementWM.Parameters.Add(new NpgsqlParameter<DateTime>("lastTime", (DateTime)message.Time!));
                                        break;
                                    case Wm.Statistics.PortalConstants.WmHistoryTimeMode.More:
                                        result.LastModified = null;
                                        statementWM.CommandText += " and begintime>:lastTime and statstatus=:statusName";
                                        statementWM.Parameters.Add(new NpgsqlParameter<DateTime>("lastTime", (DateTime)message.Time!));
                                        break;
                                    default:
                                        // In the default mode the client's LastModified is the
                                        // lower bound. Without one, 1900-01-01 local time lets in
                                        // every row.
                                        statementWM.CommandText += " and begintime>:lastTime";
                                        statementWM.Parameters.Add(new NpgsqlParameter<DateTime>("lastTime", message.LastModified ?? new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Local)));
                                        break;
                                }
                                // Only More sorts by ascending begin time. All other modes return
                                // the latest end time first. With RecCount 20 and RecOffset 40,
                                // rows 41 to 60 of that order are returned.
                                statementWM.CommandText += message.Mode == Wm.Statistics.PortalConstants.WmHistoryTimeMode.More
                                    ? " order by begintime ASC LIMIT :recCount OFFSET :recOffset"
                                    : " order by endtime DESC LIMIT :recCount OFFSET :recOffset";

                                await statementWM.PrepareAsync(token);

                                using var dr2 = await statementWM.ExecuteReaderAsync(token);
                                while (await dr2.ReadAsync(token))
                                {
                                    // Rows without an id are skipped with a warning instead of
                                    // failing the whole page.
                                    var id = dr2.GetOptionalInt(0);
                                    if (id == null)
                                    {
                                        Log.LogWarning("processRequestGetMeetingDetailsCallback: ignoring empty id");
                                        continue;
                                    }
                                    try
                                    {
                                        // Any failure while reading this row, such as bad JSON in
                                        // column 4 or an unreadable value in another column, drops
                                        // only this meeting. The rest of the page is still
                                        // returned.
                                        result.MeetingDetail.Add(new ResponseMeetingDetail
                                        {
                                            StatisticsRowId = (int)id,
                                            ScheduleConfDetail = Newtonsoft.Json.JsonConvert.DeserializeObject<ScheduleConfDetail>(dr2.GetString(4)),
                                            Queue = dr2.GetExtensionNumber(1),
                                            Begin = dr2.GetDateTime(2),
                                            End = dr2.GetOptionalDateTime(3),
                                            Agents = dr2.GetExtensionNumbers(5),
                                            ReplyMode = dr2.GetString(6),
                                            ReplyToId = dr2.GetGuid(7),
                                            ReminderId = dr2.GetGuid(8),
                                            EngType = dr2.GetString(9),
                                            StatusName = dr2.GetString(10),
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.LogWarning("Cannot deserialize ScheduleConfDetail 4: {Id} {Exception}", dr2[0], ex);
                                    }
                                }
                            }
                        }
                    }, default);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
                // If no rows match, the response carries an empty MeetingDetail list, plus
                // LastModified in the default mode.
                return result;
            }
        }

    }
}
