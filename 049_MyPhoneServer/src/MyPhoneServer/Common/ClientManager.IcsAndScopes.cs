/*
 * Builds the text of web meeting invitation and cancellation mails, and handles several
 * per-request checks and updates for the client message processor. WmIcsStrings holds preparsed
 * iCalendar fragments. It also picks a mail template for each participant, strips sections that do
 * not apply, and fills the placeholders through GetParameter. The remaining scope classes each
 * hold the state one request needs: favourites group edits, folder and recording access checks,
 * and the fan-out of invites and cancels, which always handles the organizer first and then the
 * participant array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Recordings;
using ExtensionUtils;
using GenericUtilsNet;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Wm.PortalServer;
using Group = SOLLAVEX.Configuration.Group;
using GroupMember = SOLLAVEX.Configuration.GroupMember;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            private partial class WmIcsStrings
            {
                /// <summary>
                /// Parsed once so every invite reuses the same format. {0} is the iCalendar METHOD
                /// value, and the caller must follow it with attendee and organizer lines and then
                /// one of the footers to close the VEVENT and VCALENDAR.
                /// </summary>
                public static readonly CompositeFormat UpdateHeader = CompositeFormat.Parse("BEGIN:VCALENDAR\r\nPRODID:-//tellora.example//Web Meeting v.16//EN\r\nMETHOD:{0}\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\n");

                public static readonly CompositeFormat OrganizerFormat = CompositeFormat.Parse("ORGANIZER:MAILTO:{0}\r\n");
                /// <summary>
                /// {2} sits between ROLE and CN, so anything passed there must itself end with a
                /// semicolon to keep the property parameters valid; pass an empty string to add
                /// nothing.
                /// </summary>
                public static readonly CompositeFormat AttendeeFormat = CompositeFormat.Parse("ATTENDEE;ROLE=REQ-PARTICIPANT;{2}CN=\"{0}\":MAILTO:{1}\r\n");

                /// <summary>
                /// The 'Z' is written literally and no time zone conversion happens here, so the
                /// three dates must already be UTC. The highest index is {7}, so at least eight
                /// arguments are required. {4} is the join link, and the doubled backslash emits a
                /// literal \n, the iCalendar escape for a line break inside DESCRIPTION. The alarm
                /// fires 900 seconds, that is 15 minutes, before DTSTART.
                /// </summary>
                public static readonly CompositeFormat UpdateFooter = CompositeFormat.Parse("DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\nDTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\nCLASS:PUBLIC\r\nSUMMARY:Tellora Web Meeting: {3}\r\nLOCATION:Online meeting\r\nDESCRIPTION:Click this link to join the meeting: {4}\\n{5}\r\nUID:{6}\r\nSEQUENCE:{7}\r\nSTATUS:CONFIRMED\r\nBEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:REMINDER\r\nTRIGGER:-PT900S\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");

                /// <summary>
                /// Same argument layout as UpdateFooter, but {4} is not referenced, so the join
                /// link is dropped. STATUS:CANCELLED marks the whole event as cancelled.
                /// </summary>
                public static readonly CompositeFormat CancelFooterAll = CompositeFormat.Parse("DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\nDTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\nSUMMARY:Tellora Web Meeting: {3}\r\nLOCATION:Online meeting\r\nDESCRIPTION:{5}\r\nUID:{6}\r\nSEQUENCE:{7}\r\nSTATUS:CANCELLED\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                /// <summary>
                /// Differs from CancelFooterAll only by having no STATUS line. It still needs eight
                /// arguments even though {4} is ignored.
                /// </summary>
                public static readonly CompositeFormat CancelFooter = CompositeFormat.Parse("DTSTAMP:{0:yyyyMMdd'T'HHmmss'Z'}\r\nDTSTART:{1:yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{2:yyyyMMdd'T'HHmmss'Z'}\r\nSUMMARY:Tellora Web Meeting: {3}\r\nLOCATION:Online meeting\r\nDESCRIPTION:{5}\r\nUID:{6}\r\nSEQUENCE:{7}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                public static readonly CompositeFormat CancelOrganizerFormat = CompositeFormat.Parse("ORGANIZER:MAILTO:{0}\r\n");

                /// <summary>
                /// Returns three nulls when no template is found at any level. Otherwise it returns
                /// the filled body, the subject and the number of the participant's primary group,
                /// which is null when the participant has no DN.
                /// </summary>
                internal static (string body, string subject, string groupDn) ComposeEmailText(MeetingObj meeting, IDictionary<string, string> stat, ParticipantDetails participant, string mailTemplateParam, bool twolinks)
                {
                    using DN dn = PhoneSystem.Root.GetDNByNumber(participant.Extension);
                    using DN organizer = PhoneSystem.Root.GetDNByNumber(meeting.Organizer?.Extension);
                    // The participant's own language override wins, and the organizer's override
                    // is used only when the participant has no DN or no override.
                    string language = dn?.GetPropertyValue("LANGUAGE_OVERRIDE") ?? organizer?.GetPropertyValue("LANGUAGE_OVERRIDE");

                    // Template lookup falls back from the participant's DN, to the organizer's DN,
                    // to the system-wide template. The first non-null result is used.
                    string mailTemplate = (dn is null ? null : MailTemplateFuncs.GetMailTemplate(dn, mailTemplateParam))
                                          ?? (organizer is null ? null : MailTemplateFuncs.GetMailTemplate(organizer, mailTemplateParam))
                                          ?? MailTemplateFuncs.GetMailTemplate((IPhoneSystem)PhoneSystem.Root, mailTemplateParam);
                    if (mailTemplate is null)
                    {
                        return (null, null, null);
                    }

                    string groupNumber = dn?.GetPrimaryGroup()?.Number;

                    // Remove part of the text for non-organizer
                    if (!ReferenceEquals(meeting.Organizer, participant))
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_ORGANIZER_START%%", "%%IF_ORGANIZER_END%%");

                    // The indexer throws KeyNotFoundException if "pv_meeting_type" is absent. The
                    // same applies to "numbertocall" below, so callers must always supply both
                    // keys.
                    if (stat["pv_meeting_type"] == "1")
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_MIXED_START%%", "%%IF_MIXED_END%%");
                    }

                    if (string.IsNullOrEmpty(stat["numbertocall"]))
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_EXTERNALNUMBER_PRESENT_START%%", "%%IF_EXTERNALNUMBER_PRESENT_END%%");
                    }

                    if (string.IsNullOrEmpty(meeting.MeetingParams?.Note))
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_MEETING_NOTES_START%%", "%%IF_MEETING_NOTES_END%%");
                    }

                    // Exactly one of the two link variants survives. With twolinks true the
                    // single-link block is removed and the two-link block is kept; with false it
                    // is the other way round.
                    if (twolinks)
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_ONE_LINK_START%%", "%%IF_ONE_LINK_END%%");
                    }
                    else
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_TWO_LINKS_START%%", "%%IF_TWO_LINKS_END%%");
                    }

                    // Block removal works on raw text before parsing, so each removed block must
                    // span whole XML elements for the result to stay well-formed.
                    XDocument doc = SafeXDocument.Parse(mailTemplate);
                    // Subject and body use the same placeholder resolver, so a placeholder gets
                    // the same value wherever it appears.
                    string sub = MailTemplateSender.GetSubject(doc, input => GetParameter(input, meeting, stat, participant, language));
                    return (MailTemplateSender.GetEncodedBody(doc, input => GetParameter(input, meeting, stat, participant, language)), sub, groupNumber);
                }

                /// <summary>
                /// Builds the body for the calendar-invite description. Unlike ComposeEmailText it
                /// always uses the "WEBMEETING" template, always removes the organizer section,
                /// always keeps the one-link variant, and passes a null participant to
                /// GetParameter. It returns an empty string rather than null when no template
                /// exists.
                /// </summary>
                internal static string GetWmIcsEmailBody(MeetingObj meeting, Dictionary<string, string> stat, string organizerExtension)
                {
                    using DN organizerDN = PhoneSystem.Root.GetDNByNumber(organizerExtension);
                    using DN organizer = PhoneSystem.Root.GetDNByNumber(meeting.Organizer?.Extension);

                    // organizerExtension is tried first, then the meeting's organizer, then the
                    // system-wide template.
                    string mailTemplate = (organizerDN is null ? null : MailTemplateFuncs.GetMailTemplate(organizerDN, "WEBMEETING"))
                                          ?? (organizer is null ? null : MailTemplateFuncs.GetMailTemplate(organizer, "WEBMEETING"))
                                          ?? MailTemplateFuncs.GetMailTemplate((IPhoneSystem)PhoneSystem.Root, "WEBMEETING");
                    if (mailTemplate is null)
                    {
                        return "";
                    }

                    // Remove part of the text for non-organizer
                    mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_ORGANIZER_START%%", "%%IF_ORGANIZER_END%%");

                    if (string.IsNullOrEmpty(stat["numbertocall"]))
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_EXTERNALNUMBER_PRESENT_START%%", "%%IF_EXTERNALNUMBER_PRESENT_END%%");
                    }

                    if (string.IsNullOrEmpty(meeting.MeetingParams?.Note))
                    {
                        mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_MEETING_NOTES_START%%", "%%IF_MEETING_NOTES_END%%");
                    }

                    GetWebMeetingUrls(stat, "join", "");

                    mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_TWO_LINKS_START%%", "%%IF_TWO_LINKS_END%%");

                    // The language here comes only from the organizer side, because no participant
                    // is involved.
                    string language = organizerDN?.GetPropertyValue("LANGUAGE_OVERRIDE") ?? organizer?.GetPropertyValue("LANGUAGE_OVERRIDE");

                    XDocument doc = SafeXDocument.Parse(mailTemplate);
                    return MailTemplateSender.GetEncodedBody(doc, input => GetParameter(input, meeting, stat, null, language));
                }
            }

            /// <summary>
            /// Small predicates and projections written as instance methods so they can be passed
            /// as delegates.
            /// </summary>
            internal sealed class SharedLambdas
            {
                internal bool IsNotFavorite(Group x)
                {
                    return !x.IsFavorite();
                }

                internal string GetMemberNumber(GroupMember x)
                {
                    return x.DN.Number;
                }

                internal DN GetDN(string x)
                {
                    return PhoneSystem.Root.GetDNByNumber(x);
                }

                internal bool IsExtension(DN x)
                {
                    return x is Extension;
                }

                internal bool CanDeleteRecording(Extension ext)
                {
                    return "1".Equals(ext?.GetPropertyValue("DELETERECORDING"));
                }

                /// <summary>
                /// Returns true for every character except ASCII digits and '+'. For example '7'
                /// and '+' give false, while '-' and ' ' give true. This makes it suitable for
                /// stripping formatting from a number.
                /// </summary>
                internal bool IsNotNumberChar(char x)
                {
                    if (!char.IsAsciiDigit(x))
                        return x != '+';
                    return false;
                }

                /// <summary>
                /// Same result as IsNotNumberChar for every character.
                /// </summary>
                internal bool IsNotDialChar(char x)
                {
                    if (!char.IsAsciiDigit(x))
                    {
                        return x != '+';
                    }

                    return false;
                }

                internal string GetSingleLineName(ParticipantDetails x)
                {
                    // CR is removed and LF becomes a space, so "Ann\r\nLee" becomes "Ann Lee". A
                    // null name yields an empty string.
                    return x.Name?.Replace("\r", "").Replace("\n", " ") ?? "";
                }
            }

            internal sealed class FolderRequestScope
            {
                public UsersFolder fld;
                public RequestGetFolder msg;
            }

            /// <summary>
            /// allowed is left unchanged when dn is null or the folder is neither recordings nor
            /// group prompts, so its starting value decides those cases.
            /// </summary>
            internal sealed class FolderAccessScope
            {
                public bool allowed;
                public FolderRequestScope request;

                internal void CheckAccess(DN dn)
                {
                    if (dn != null)
                    {
                        if (request.fld == UsersFolder.RecordingFolder)
                        {
                            // Recording folder access depends only on the SEERECORDING property
                            // being exactly "1"; any other value or a missing property denies
                            // access.
                            allowed = "1".Equals(dn.GetPropertyValue("SEERECORDING"));
                        }
                        else if (request.fld == UsersFolder.GroupPrompts && request.msg.IdGroup.HasValue)
                        {
                            // Access to group prompts requires membership in the group with the
                            // requested ID. A matching group with an empty number also counts as
                            // denied.
                            string number = dn.Groups.FirstOrDefault((Group x) => x.ID == request.msg.IdGroup.Value)?.Number;
                            allowed = !string.IsNullOrEmpty(number);
                        }
                    }
                }
            }

            internal sealed class UpdateFavoritesScope
            {
                public IClient client;
                public RequestUpdateFavorites message;

                /// <summary>
                /// Applies an insert, delete or full-replace of the extension's private favourites
                /// group. Any exception is turned into an error acknowledge instead of propagating.
                /// </summary>
                internal ResponseAcknowledge UpdateFavorites(Extension ext)
                {
                    try
                    {
                        if (ext == null)
                        {
                            return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                        }

                        // Each extension has its own favourites group, found by a name derived
                        // from its number.
                        string groupName = "___FAVORITES___" + ext.Number;
                        Group myFavorites = PhoneSystem.Root.GetGroupByName(groupName);
                        // On first use the group is created with a managers role that can see
                        // members and a users role that shows presence. It is limited to LAN
                        // access, and the owning extension is attached as its manager.
                        if (myFavorites == null)
                        {
                            RoleDescription roleDescription = new RoleDescription
                                                              {
                                                                  Name = "managers",
                                                                  RightsData = new CommonRightsCache.RightsDescriptor("managers", false)
                                                                           {
                                                                               canSeeGroupMembers = true
                                                                           }.ToString()
                                                              };
                            RoleDescription roleDescription2 = new RoleDescription
                                                               {
                                                                   Name = "users",
                                                                   RightsData = new CommonRightsCache.RightsDescriptor("users", false)
                                                                            {
                                                                                showMyPresence = true
                                                                            }.ToString()
                                                               };
                            myFavorites = PhoneSystem.Root.GetTenant().CreateGroup(groupName, new RoleDescription[2] { roleDescription, roleDescription2 });
                            myFavorites.Number = "FGRP" + ext.Number;
                            myFavorites.SetProperty("ALLOW_LAN_ONLY", "1");
                            myFavorites.AttachOnSave(myFavorites.CreateGroupMember(ext, new CommonRightsCache.RightsDescriptor("managers", null).ToString()));
                        }

                        string emptyuseroverrides = new CommonRightsCache.RightsDescriptor("users", null).ToString();
                        // The set removes duplicate numbers in the request. The owner's own number
                        // is skipped, so the owner never becomes a plain member of their own
                        // favourites.
                        HashSet<string> thelist = new HashSet<string>();
                        foreach (string extensionNumber in message.ExtensionNumbers)
                        {
                            if (extensionNumber == ext.Number)
                            {
                                continue;
                            }

                            bool allowed = true;
                            // In single-group mode, a target that belongs to any non-favourite
                            // group is accepted only if the client shares one of those groups.
                            // Unknown numbers and targets with no such group are still accepted.
                            if (ClientManager.IsSingleGroupMode)
                            {
                                using DN dn = PhoneSystem.Root.GetDNByNumber(extensionNumber);
                                if (dn != null && dn.Groups.Any((Group x) => x.IsFavorite() == false))
                                {
                                    allowed = dn.Groups.Any((Group x) => x.IsFavorite() == false && (from y in x.GroupMembers
                                                                                                     where y.DN.ID == client.DNHash
                                                                                                     select y).Any());
                                }
                            }

                            if (allowed)
                            {
                                thelist.Add(extensionNumber);
                            }
                        }

                        // Deleted removes the listed members, and FullUpdate removes every member
                        // not in the list. Inserted removes nothing.
                        myFavorites.DeleteOnSave(from x in myFavorites.GroupMembers
                                                 where (message.Action == ActionType.Deleted && thelist.Contains(x.DN.Number)) || (message.Action == ActionType.FullUpdate && !thelist.Contains(x.DN.Number))
                                                 select x);
                        // Collects the members that stay. ToDictionary throws on two members with
                        // the same number, and that exception ends in the catch below.
                        Dictionary<string, GroupMember> dictionary = (from x in myFavorites.GroupMembers
                                                                      where (message.Action == ActionType.Deleted && !thelist.Contains(x.DN.Number)) || ((message.Action == ActionType.Inserted || message.Action == ActionType.FullUpdate) && thelist.Contains(x.DN.Number))
                                                                      select x).ToDictionary((GroupMember x) => x.DN.Number, (GroupMember x) => x);

                        // Only numbers not already present are added. Example for FullUpdate: with
                        // members {101, 102} and list {102, 103}, 101 is deleted, 102 is kept, and
                        // 103 is added. For Deleted nothing is added.
                        IEnumerable<string> source = ((message.Action == ActionType.Deleted) ? Array.Empty<string>() : thelist.Except(dictionary.Keys));
                        // Numbers that do not resolve to an Extension are dropped. The disposer
                        // releases the looked-up DN objects once the save is done.
                        using (IArrayDisposer<DN> arrayDisposer = (from x in source
                                                                   select PhoneSystem.Root.GetDNByNumber(x) into x
                                                                   where x != null
                                                                   select x).ToArray().GetDisposer())
                        {
                            DN[] extensions = arrayDisposer.Where((DN x) => x is Extension).ToArray();
                            if (extensions.Length != 0)
                            {
                                myFavorites.AttachOnSave(extensions.Select((DN x) => myFavorites.CreateGroupMember(x, emptyuseroverrides)));
                            }

                            // Save runs only when something is attached to the group.
                            if (myFavorites.HasAttached)
                            {
                                myFavorites.Save();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        return Acknowledges.ExceptionOccured(ex, "processRequestUpdateFavoritesCallback", 4365);
                    }

                    return Acknowledges.Success(null);
                }

                /// <summary>
                /// True only for a non-favourites group in which the client's DN is a member. The
                /// client is matched by comparing DN.ID with client.DNHash.
                /// </summary>
                internal bool IsClientGroup(Group x)
                {
                    if (!x.IsFavorite())
                    {
                        return (from y in x.GroupMembers
                                where y.DN.ID == client.DNHash
                                select y).Any();
                    }

                    return false;
                }

                internal bool IsClientMember(GroupMember x)
                {
                    return x.DN.ID == client.DNHash;
                }
            }

            /// <summary>
            /// Its two predicates apply the same rules as the inline queries in UpdateFavorites:
            /// IsToDelete selects the members to remove, and IsExisting selects the members kept
            /// for each action.
            /// </summary>
            internal sealed class FavoritesScope
            {
                public HashSet<string> thelist;
                public Group myFavorites;
                public string emptyuseroverrides;
                public UpdateFavoritesScope parent;

                internal bool IsToDelete(GroupMember x)
                {
                    // Deleted with a listed number returns true. Otherwise it is true only for
                    // FullUpdate with an unlisted number.
                    if (parent.message.Action != ActionType.Deleted || !this.thelist.Contains(x.DN.Number))
                        return parent.message.Action == ActionType.FullUpdate && !this.thelist.Contains(x.DN.Number);
                    return true;
                }

                internal bool IsExisting(GroupMember x)
                {
                    // Deleted with an unlisted number returns true. Inserted and FullUpdate keep
                    // listed numbers, and every other case returns false.
                    if (parent.message.Action != ActionType.Deleted || this.thelist.Contains(x.DN.Number))
                    {
                        if (parent.message.Action == ActionType.Inserted || parent.message.Action == ActionType.FullUpdate)
                        {
                            return this.thelist.Contains(x.DN.Number);
                        }

                        return false;
                    }

                    return true;
                }

                internal GroupMember CreateMember(DN x)
                {
                    return this.myFavorites.CreateGroupMember(x, emptyuseroverrides);
                }
            }

            internal sealed class RecordingAccessScope
            {
                public IClient client;

                /// <summary>
                /// A recording participant matches when its Dn string equals the client's user ID.
                /// </summary>
                internal bool IsClientParticipant(RecParticipant part)
                {
                    return part.Dn == client.UserID;
                }
            }

            internal sealed class InviteScope
            {
                public MeetingObj meeting;
                public Dictionary<string, string> statContent;

                /// <summary>
                /// The organizer's invite is awaited before the participants are handed to
                /// AsyncParallelForEach. The task it returns is not awaited here.
                /// </summary>
                internal async Task SendInvitesAsync()
                {
                    if (meeting.Organizer != null)
                    {
                        await SendInviteToParticipant(meeting, statContent, meeting.Organizer);
                    }

                    ParticipantDetails[] participants = meeting.Participants;
                    if (participants != null)
                    {
                        participants.AsyncParallelForEach((ParticipantDetails x) => SendInviteToParticipant(meeting, statContent, x), -1, null);
                    }
                }
            }

            internal sealed class CancelScope
            {
                public MeetingObj meeting;
                public Dictionary<string, string> statContent;

                /// <summary>
                /// Cancels are sent in the same order as invites, organizer first, with true passed
                /// as the fourth argument for every recipient.
                /// </summary>
                internal async Task SendCancelsAsync()
                {
                    if (meeting.Organizer != null)
                    {
                        await SendCancelToParticipant(meeting, statContent, meeting.Organizer, true);
                    }

                    ParticipantDetails[] participants = meeting.Participants;
                    if (participants != null)
                    {
                        participants.AsyncParallelForEach((ParticipantDetails x) => SendCancelToParticipant(meeting, statContent, x, true), -1, null);
                    }
                }
            }

            internal sealed partial class MeetingDetailsScope
            {
                public RequestGetMeetingDetails message;
                public ResponseMeetingDetails result;
            }
        }
    }
}
