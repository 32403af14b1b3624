/*
 * Emails one web-meeting participant an invitation with a calendar attachment, and orders contacts
 * for listing. SendInviteToParticipant builds the calendar text in one StringBuilder: a header,
 * the organizer, an optional attendee line, then a footer that carries the times, title, join
 * link, note and names. The mail body and subject come from ComposeEmailText. Failures are logged
 * and never thrown to the caller. ContactGroupByComparer sorts contacts first by where their
 * source sits in a caller-given list, then by an optional name or number key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Wm.PortalServer;
using _BRIVOLIA.Mail;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            internal static async Task SendInviteToParticipant(ParticipantDetails participant, MeetingObj meeting, string emailToSend, IDictionary<string, string> stat, string mailTemplateParam)
            {
                // Without a participant key or an organizer, nothing is sent and nothing is
                // logged.
                if (participant.Key == null || meeting.Organizer == null)
                {
                    return;
                }
                try
                {
                    // A null target address falls back to the participant's own email, so a caller
                    // can redirect the mail or leave it to the default.
                    if (emailToSend == null)
                    {
                        emailToSend = participant.Email;
                    }
                    (string joinUrl, string) tuple = ServerMessageProcessor.GetWebMeetingUrls(stat, "join", participant.Key);
                    // When these system parameters are not set, the literal defaults here apply.
                    string icsMethod = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("ICS_METHOD") ?? "REQUEST";
                    string attendeeOverride = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("ICS_ATTENDEE_OVERRIDE") ?? "RSVP=TRUE;PARTSTAT=ACCEPTED;";
                    StringBuilder stringBuilder = new StringBuilder();
                    // The order of the AppendFormat calls sets the order of the calendar sections:
                    // header first, footer last.
                    stringBuilder.AppendFormat(null, ServerMessageProcessor.WmIcsStrings.UpdateHeader, icsMethod);
                    stringBuilder.AppendFormat(null, ServerMessageProcessor.WmIcsStrings.OrganizerFormat, ServerMessageProcessor.MailServerFromAddress);
                    // The attendee line is added only when ICS_PUT_ATTENDEE is exactly "1"; any
                    // other value or no value skips it.
                    if (SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("ICS_PUT_ATTENDEE") == "1")
                    {
                        stringBuilder.AppendFormat(null, ServerMessageProcessor.WmIcsStrings.AttendeeFormat, participant.Name, participant.Email, attendeeOverride);
                    }
                    DateTime startAt;
                    DateTime endAt;
                    // A quick meeting ignores the stored times and gets a one-hour slot starting
                    // five minutes from now, for example sent at 10:00 UTC it runs 10:05 to 11:05.
                    if (meeting.MeetingParams?.QuickMeeting == 1)
                    {
                        startAt = DateTime.UtcNow.AddMinutes(5.0);
                        endAt = DateTime.UtcNow.AddMinutes(65.0);
                    }
                    else
                    {
                        // With AssumeUniversal the parsed time comes back as local time, so
                        // ToUniversalTime turns it back into the UTC value that was stored.
                        if (DateTime.TryParseExact(stat["startat"], "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out var result))
                        {
                            result = result.ToUniversalTime();
                        }
                        else
                        {
                            // An unparsable start time becomes the current time.
                            result = DateTime.UtcNow;
                        }
                        startAt = result;
                        if (DateTime.TryParseExact(stat["endat"], "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out result))
                        {
                            result = result.ToUniversalTime();
                        }
                        else
                        {
                            // An unparsable end time becomes five minutes from now, so a meeting
                            // with no valid times is five minutes long.
                            result = DateTime.UtcNow + TimeSpan.FromMinutes(5.0);
                        }
                        endAt = result;
                    }
                    // Carriage returns are dropped and line feeds become the two-character escape
                    // backslash-n, which iCalendar text uses for a line break.
                    string description = meeting.MeetingParams?.Note?.Replace("\r", "").Replace("\n", "\\n");
                    // The organizer's name goes in first and duplicates are dropped, so organizer
                    // Ann with participants Ann and Bob gives the list Ann, Bob. Missing names
                    // become empty strings.
                    HashSet<string> nameSet = new HashSet<string>
                    {
                        meeting.Organizer.Name?.Replace("\r", "").Replace("\n", " ") ?? ""
                    };
                    ParticipantDetails[] participants = meeting.Participants;
                    nameSet.UnionWith(participants?.Select(x => x.Name?.Replace("\r", "").Replace("\n", " ") ?? "") ?? Array.Empty<string>());
                    string participantNames = string.Join("\\n", nameSet);
                    // The joined list is empty only when every name is empty.
                    if (!string.IsNullOrEmpty(participantNames))
                    {
                        MeetingParams meetingParams = meeting.MeetingParams;
                        if (meetingParams == null || meetingParams.HideParticipants != 1)
                        {
                            // If there is no note, the text starts with the escaped line break,
                            // because a null string concatenates as empty.
                            description = description + "\\n" + participantNames;
                        }
                    }
                    // The stat dictionary must hold idstat and pv_sequence as well as startat and
                    // endat. If a key is missing, the exception goes to the outer catch and the
                    // whole invite is dropped.
                    stringBuilder.AppendFormat(null, ServerMessageProcessor.WmIcsStrings.UpdateFooter, DateTime.UtcNow, startAt, endAt, meeting.MeetingParams?.MeetingTitle?.Replace("\r", "").Replace("\n", " "), tuple.joinUrl, description, stat["idstat"], stat["pv_sequence"]);
                    (string body, string subject, string groupNumber) = ServerMessageProcessor.WmIcsStrings.ComposeEmailText(meeting, stat, participant, mailTemplateParam, false);
                    // A template that yields no body or subject stops the send silently, after the
                    // calendar text has already been built.
                    if (body == null || subject == null)
                    {
                        return;
                    }
                    LoggerExtensions.LogTrace(ClientManager.Log, "Sending scheduled WebMeeting email to participant {EmailToSend}.", emailToSend);
                    try
                    {
                        // The body is treated as HTML only when it contains the exact lowercase
                        // tag.
                        await InjectionVariables.MailSenderService.SendMailAsync(new SollavexMessage
                        {
                            Recipient = emailToSend,
                            Body = body,
                            Subject = subject,
                            ReplyTo = meeting.Organizer.Email,
                            IsBodyHtml = body.Contains("<html>"),
                            DisplayName = meeting.Organizer.Name?.Replace("\r", "").Replace("\n", " "),
                            Attachments = new _BRIVOLIA.Mail.Attachment[1] { ConferenceUtils.CreateConference(stringBuilder.ToString()) },
                            GroupNumber = groupNumber
                        }, CancellationToken.None);
                    }
                    catch (Exception ex2)
                    {
                        // A send failure is caught here as a warning, so it never reaches the
                        // outer catch's exception log.
                        LoggerExtensions.LogWarning(ClientManager.Log, "Failed to send mail: {Ex}", ex2);
                    }
                }
                catch (Exception ex)
                {
                    LoggerNet.LoggerExtensions.LogException(ClientManager.Log, ex, "SendInviteToParticipant", 1119);
                }
            }

            private enum UpdateFlags
            {
                None = 0,
                Moderators = 1,
                InternalParticipants = 2,
                ExternalParticipants = 4,
                GeneralInfo = 65535
            }
        }

        /// <summary>
        /// Ranks contacts by the index of their source in _sources, then by the key that _sortBy
        /// picks.
        /// </summary>
        private class ContactGroupByComparer : IComparer<Contact>
        {
            private List<ContactSource?> _sources;

            private SortContactsBy? _sortBy;

            public ContactGroupByComparer(List<ContactSource?> sources, SortContactsBy? sortBy)
            {
                _sources = sources;
                _sortBy = sortBy;
            }

            public int Compare(Contact? x, Contact? y)
            {
                if (x == null || y == null)
                {
                    throw new Exception("impossible");
                }
                // IndexOf returns -1 for a source that is not in the list, so such contacts sort
                // before every listed source. With the list [CS_Bridges, CS_Extension], a bridge
                // (index 0) sorts before an extension (index 1).
                int bySource = Comparer<int>.Default.Compare(_sources.IndexOf(SourceOfContact(x)), _sources.IndexOf(SourceOfContact(y)));
                // Contacts from different sources, or any pair when no sort key is given, are
                // ordered by source alone, and equal sources then compare as 0.
                if (bySource != 0 || !_sortBy.HasValue)
                {
                    return bySource;
                }
                if (_sortBy == SortContactsBy.FirstName)
                {
                    return string.Compare(x.DisplayFirstLast, y.DisplayFirstLast, StringComparison.OrdinalIgnoreCase);
                }
                if (_sortBy == SortContactsBy.LastName)
                {
                    return string.Compare(x.DisplayLastFirst, y.DisplayLastFirst, StringComparison.OrdinalIgnoreCase);
                }
                // For the number sort, x's contact type alone decides the field: a local user
                // compares extension numbers, and everything else, including a null type, compares
                // the Number field.
                ContactType? contactType = x.ContactType;
                ContactType contactType2 = ContactType.LocalUser;
                if (!(contactType.GetValueOrDefault() == contactType2) || !contactType.HasValue)
                {
                    return string.Compare(x.Number, y.Number, StringComparison.OrdinalIgnoreCase);
                }
                return string.Compare(x.ExtensionNumber, y.ExtensionNumber, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// ContactType must be set, because .Value throws InvalidOperationException on null. A
            /// local user's DnType is cast by its numeric value straight into ContactSource.
            /// Without a DnType it maps to CS_Extension.
            /// </summary>
            private static ContactSource SourceOfContact(Contact c)
            {
                ContactType value = c.ContactType.Value;
                // In the personal and company phonebooks, an AddedBy value that is not listed
                // falls back to the same source as AB_Sollavex. Contact types that are not listed map
                // to the default ContactSource.
                return value switch
                {
                    ContactType.LocalUser => c.DnType.HasValue ? ((ContactSource)c.DnType.Value) : ContactSource.CS_Extension,
                    ContactType.PersonalPhonebook => c.AddedBy switch
                    {
                        ContactAddedByEnum.AB_Sollavex => ContactSource.CS_Personal_BRIVOLIA,
                        ContactAddedByEnum.AB_Crm => ContactSource.CS_Personal_CRM,
                        ContactAddedByEnum.AB_Office365 => ContactSource.CS_Personal_M365,
                        ContactAddedByEnum.AB_Google => ContactSource.CS_Personal_GOOGLE,
                        _ => ContactSource.CS_Personal_BRIVOLIA,
                    },
                    ContactType.CompanyPhonebook => c.AddedBy switch
                    {
                        ContactAddedByEnum.AB_Sollavex => ContactSource.CS_Company_BRIVOLIA,
                        ContactAddedByEnum.AB_Crm => ContactSource.CS_Company_CRM,
                        ContactAddedByEnum.AB_Office365 => ContactSource.CS_Company_M365,
                        ContactAddedByEnum.AB_Google => ContactSource.CS_Company_GOOGLE,
                        _ => ContactSource.CS_Company_BRIVOLIA,
                    },
                    ContactType.BridgeExtension => ContactSource.CS_Bridges,
                    _ => default(ContactSource),
                };
            }
        }
    }
}
