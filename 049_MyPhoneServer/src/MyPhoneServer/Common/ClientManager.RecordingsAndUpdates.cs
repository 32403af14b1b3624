using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GenericUtilsNet;
using LoggerNet;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;

using Newtonsoft.Json;

using Npgsql;
using ExtensionUtils;

using IRecordings = _BRIVOLIA.Recordings.IRecordings;

using _BRIVOLIA.Recordings;
using Microsoft.Extensions.Logging;
using Integration.Crm.Engine;
using _BRIVOLIA.CallHistory;
using ContactType = MyPhone.Notifications.ContactType;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
#if !MYPHONESERVER // second copy: RequestGetMeetingDetails is handled by processRequestGetMeetingDetailsCallback (ClientManager.MeetingInvitations.cs)
            internal async Task<ProtoBuf.IExtensible> ProcessGetMeetingDetails(IClient client, MyPhone.Notifications.RequestGetMeetingDetails message, CancellationToken cancel)
            {
                MyPhone.Notifications.ResponseMeetingDetails result = new MyPhone.Notifications.ResponseMeetingDetails();
                cancel.ThrowIfCancellationRequested();
                try
                {
                    await DBUtils.ExecuteSelectNpgCmd(connString, async (connDB, token) =>
                    {
                        using (var dbCommand = new NpgsqlCommand("select * from meetingsession where organizer_extension=:ext and meetingbegin > :start and meetingbegin < :end order by meetingbegin ASC limit 100;", connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", message.OrganizerExtension));
                            var startTime = System.DateTime.MinValue.ToUniversalTime();
                            var endTime = System.DateTime.MaxValue.ToUniversalTime();
                            if (message.StartDate != null)
                            {
                                startTime = ((System.DateTime)message.StartDate).ToUniversalTime();
                            }
                            if (message.EndDate != null)
                            {
                                endTime = ((System.DateTime)message.EndDate).ToUniversalTime();
                            }
                            dbCommand.Parameters.Add(new NpgsqlParameter<System.DateTime>("start", startTime));
                            dbCommand.Parameters.Add(new NpgsqlParameter<System.DateTime>("end", endTime));
                            await DBUtils.ExecuteReaderAsync(dbCommand,
                                async (dr, token) =>
                                {
                                    while (await dr.ReadAsync(token))
                                    {
                                        var details = new RequestPutWebMeetingReports2
                                        {
                                            MeetingRowId = (int)dr["id"],
                                            MeetingId = dr["meetingid"] as string,
                                            SessionId = dr["sessionid"] as string,
                                            Report = dr["report"] as string,
                                            MeetingTitle = dr["meetingtitle"] as string,
                                            OrganizerExtension = dr["organizer_extension"] as string,
                                            OrganizerName = dr["organizer_name"] as string,
                                            OrganizerEmail = dr["organizer_email"] as string,
                                            Duration = (int)((TimeSpan)dr["duration"]).TotalSeconds,
                                            BandwidthUp = (int)dr["bandwidth_up"],
                                            BandwidthDown = (int)dr["bandwidth_down"],
                                            Participants = (int)dr["participants"],
                                            MaxParticipants = (int)dr["maxparticipants"],
                                            Invites = (int)dr["invites"],
                                            OpenLinks = (int)dr["openlinks"],
                                            Recorded = (bool)dr["recorded"],
                                            Mcu = dr["mcu"] as string,
                                            MeetingObjects = dr["pv_meeting_objects"] as string
                                        };
                                        if (dr["sent_at"] != DBNull.Value)
                                        {
                                            details.SentAt = (MyPhone.Notifications.DateTime)(System.DateTime)dr["sent_at"];
                                        }
                                        if (dr["meetingbegin"] != DBNull.Value)
                                        {
                                            details.MeetingBegin = (MyPhone.Notifications.DateTime)(System.DateTime)dr["meetingbegin"];
                                        }
                                        result.MeetingDetails.Add(details);
                                    }
                                },
                                token);
                        }
                    },
                    cancel);
                }
                catch (Exception ex)
                {
                    return Acknowledges.ExceptionOccured(ex, "ProcessAddWebMeetingReports2", 2200);
                }
                return result;
            }
#endif
            internal async Task<ProtoBuf.IExtensible> ProcessGetRecordings(IClient client, MyPhone.Notifications.RequestGetRecordings message, IRecordings recordings, CancellationToken cancel)
            {
                try
                {
                    var after = message.After != null ? message.After.ToDateTimeOffset() : (DateTimeOffset?)null;
                    var before = message.Before != null ? message.Before.ToDateTimeOffset() : (DateTimeOffset?)null;
                    var canDelete = ObjectModel.InvokeOnDNType(client.UserID,
                        (SOLLAVEX.Configuration.Extension ext) =>
                        {
                            return "1".Equals(ext?.GetPropertyValue("DELETERECORDING"));
                        });
                    // fix for MP-471
                    if (!string.IsNullOrEmpty(message.Filter.DidNumber))
                    {
                        if (message.Filter.DidNumber.Any(x => !Char.IsAsciiDigit(x) && x != '+'))
                        {
                            message.Filter.DidNumber = null;
                        }
                    }
                    if (!string.IsNullOrEmpty(message.Filter.CallerId))
                    {
                        if (message.Filter.CallerId.Any(x => !Char.IsAsciiDigit(x) && x != '+'))
                        {
                            message.Filter.CallerId = null;
                        }
                    }
                    var result = await recordings.Lookup(
                        message.InternalCallsOnly.GetValueOrDefault() ? RecordingCallTypeFilter.Local : RecordingCallTypeFilter.All,
                        after,
                        before,
                        personalOnly: message.PersonalOnly,
                        visibleToDn: client.UserID, // Current extension for which we want recordings
                        transcription: message.Transcription,
                        fromParticipant: ConvertPartFilter(message.From),
                        toParticipant: ConvertPartFilter(message.To),
                        anyParticipant: ConvertPartFilter(message.Filter),
                        archived: message.IsArchived,
                        offset: message.Offset,
                        limit: message.Limit

                    , cancellationToken: cancel);
                    Dictionary<string, MyPhone.Notifications.Contact> callids = new Dictionary<string, MyPhone.Notifications.Contact>();
                    // Finally making the response
                    MyPhone.Notifications.ResponseRecordings response = new MyPhone.Notifications.ResponseRecordings();
                    foreach (var x in result)
                    {
                        var record = new MyPhone.Notifications.RecordingData
                        {
                            Id = x.Id,
                            StartTime = x.StartTime.ToTimestamp(),
                            EndTime = x.EndTime.ToTimestamp(),
                            Transcription = x.Transcription,
                            IsArchived = x.IsArchived,
                            CanDelete = canDelete ? x.Participants.Any((y) => y.Dn == client.UserID) : false
                        };
                        foreach (var y in x.Participants)
                        {
                            var part_data = new MyPhone.Notifications.RecordingParticipant
                            {
                                DNType = (DnType)EndpointTypeToDNTypeConverter.Convert(y.DnType),
                                DN = y.Dn,
                                CallerId = y.CallerNumber,
                                DNName = y.DisplayName,
                                DidNumber = y.DidNumber,
                            };
                            if (!string.IsNullOrEmpty(y.CrmContact))
                            {
                                part_data.CallerContact = DBUtils.ParseContact(y.CrmContact);
                            }
                            else
                            {
                                var number = part_data.DN;
                                if (part_data.DNType == DnType.ExternalLine)
                                {
                                    number = part_data.CallerId;
                                }
                                if (!string.IsNullOrEmpty(number))
                                {
                                    MyPhone.Notifications.Contact contact;
                                    if (!callids.TryGetValue(number, out contact))
                                    {
                                        contact = LookupCollection.ExactMatch(number,
                                            client.DNHash,
                                            true, true, true,
                                            DnType.Extension | DnType.WebclientUser | DnType.Voicemail | DnType.WebStandaloneUser | DnType.ExternalLine | DnType.Parking | DnType.Queue | DnType.RingGroup | DnType.Conference | DnType.Monitor,
                                            null);
                                        callids.Add(number, contact);
                                    }
                                    part_data.CallerContact = contact;
                                }
                            }
                            record.Participants.Add(part_data);
                        }
                        response.Records.Add(record);
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "GetRecordings");
                    return Acknowledges.ExceptionOccured(ex, "GetRecordings");
                }
            }
#if !MYPHONESERVER // second copy: RequestUpdateGroup is handled by processRequestUpdateGroupCallback (ClientManager.TemplatesAndGroups.cs), which the dispatcher calls
            internal ProtoBuf.IExtensible ProcessUpdateGroup(IClient client, MyPhone.Notifications.RequestUpdateGroup message, IPhoneSystem ps)
            {

                if (client.Admin == false)
                {
                    return Acknowledges.ClientNotAdmin;
                }

                int mygid = message.IdGroup ?? 1;

                try
                {
                    if (message.IdGroup != null)
                    {
                        if (client.MemberOfGroup((int)message.IdGroup) == false)
                        {
                            return Acknowledges.ClientDoesNotBelongToThisGroup;
                        }
                        // get prompts BEFORE updating group data
                        string[] gPromptFiles = GetPromptFiles(message.IdGroup.Value).ToArray();
                        GroupObject gr = new GroupObject((int)message.IdGroup)
                        {
                            GroupName = message.GroupName,
                            OfflineBehaviour = message.OfflineBehaviour,
                            DoNotDisturb = message.DoNotDisturb,
                            OutsideOfficeHours = message.OutsideOfficeHours,
                            MaxCallCount = message.MaxCallCount,
                            MaxCallCountHandling = message.MaxCallCountHandling,
                            ActionBusyDst = message.ActionBusyDst,
                            ActionNoanswerDst = message.ActionNoanswerDst,
                            ActionUserincontrol = message.ActionUserincontrol
                        };
                        if (message.PrimaryFM != null)
                        {
                            gr.PrimaryFM = message.PrimaryFM.ToDestinationDN(ps);
                        }
                        if (message.SecondaryFM != null)
                        {
                            gr.SecondaryFM = message.SecondaryFM.ToDestinationDN(ps);
                        }

                        if (message.NoAnswerAction != null)
                        {
                            gr.NoAnswerAction = message.NoAnswerAction.ToDestinationDN(ps);
                        }

                        if (message.BusyAction != null)
                        {
                            gr.BusyAction = message.BusyAction.ToDestinationDN(ps);
                        }

                        if (message.OutsideOfficeHoursAction != null)
                        {
                            gr.OutsideOfficeHoursAction = message.OutsideOfficeHoursAction.ToDestinationDN(ps);
                        }

                        // last-minute check concerning gmembers
                        if (gr.ActionNoanswerDst == "gmembers" || gr.ActionBusyDst == "gmembers" || gr.ActionUserincontrol == "gmembers")
                        {
                            if (gr.GroupMembers.Any(x => x.DN.ID == client.DNHash))
                            {
                                return Acknowledges.CannotSaveTransferIsSelfLoop($"Transfer back to group {gr.ID} causes an infinite loop");
                            }
                        }
                        gr.Save();

                        // delete prompt wav files if the user has remaining prompts
                        if (Directory.Exists(SOLLAVEX.Configuration.FilePaths.HoldDir))
                        {
                            foreach (string f in gPromptFiles)
                            {
                                File.SetAttributes(f, FileAttributes.Normal);
                                File.Delete(f);
                            }
                        }

                        // copy ogg-to-prompt-files to the right place
                        try
                        {
                            foreach (var content in message.Content.OrEmptyIfNull())
                            {
                                if (content.Prompt != null && content.PslxContent != null)
                                {
                                    var ogg_promptfilepath = Path.Combine(SOLLAVEX.Configuration.FilePaths.HoldDir, $"dn{content.Prompt.IdDn}g{mygid}.ogg");
                                    if (ogg_promptfilepath.Contains("..")) continue; // fix for path traversal
                                    if (Directory.Exists(SOLLAVEX.Configuration.FilePaths.HoldDir))
                                    {
                                        File.WriteAllBytes(ogg_promptfilepath, content.PslxContent);
                                    }
                                    else
                                    {
                                        Log.LogWarning("Dont find directory, not writing file:" + ogg_promptfilepath);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, "ProcessUpdateGroup");
                            return Acknowledges.ExceptionOccured(ex, "ProcessUpdateGroup");
                        }
                    }
                    else
                    {
                        bool added = false;
                        int newGroupId = 0;
                        GroupObject gr = null;
                        try
                        {
                            using (SOLLAVEX.Configuration.Tenant t = ps.GetTenant())
                            {
                                gr = t.CreateGroup();
                                gr.GroupName = message.GroupName;
                                gr.OfflineBehaviour = message.OfflineBehaviour;
                                gr.DoNotDisturb = message.DoNotDisturb;
                                gr.OutsideOfficeHours = message.OutsideOfficeHours;
                                gr.MaxCallCount = message.MaxCallCount;
                                gr.MaxCallCountHandling = message.MaxCallCountHandling;

                                // there can be no self-refs at creation time

                                gr.ActionBusyDst = message.BusyAction?.ToDestinationDN(ps)?.DestinationName;
                                gr.ActionNoanswerDst = message.NoAnswerAction?.ToDestinationDN(ps)?.DestinationName;
                                gr.ActionUserincontrol = message.OutsideOfficeHoursAction?.ToDestinationDN(ps)?.DestinationName;
                                gr.Save();
                                added = true;
                                newGroupId = gr.ID;
                            }
                        }
                        catch
                        {
                            if (added)
                            {
                                ps.GetGroupByID(newGroupId).Delete();
                            }
                            return Acknowledges.ProvisioningServerFail;
                        }
                        if (newGroupId > 0)
                        {
                            try
                            {
                                foreach (var content in message.Content.OrEmptyIfNull())
                                {
                                    if (content.Prompt != null && content.PslxContent != null)
                                    {
                                        if (content.Prompt.ExtPath.Contains("..")) continue; // fix for path traversal
                                        if (Directory.Exists(SOLLAVEX.Configuration.FilePaths.HoldDir))
                                        {
                                            File.WriteAllBytes(Path.Combine(SOLLAVEX.Configuration.FilePaths.HoldDir, $"dn{content.Prompt.IdDn}g{newGroupId}.ogg"), content.PslxContent);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "ProcessUpdateGroup newGroupId");
                                return Acknowledges.ExceptionOccured(ex, "ProcessUpdateGroup newGroupId");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Acknowledges.ExceptionOccured(ex, "ProcessUpdateGroup");
                }
                return Acknowledges.Success(null);
            }
#endif

#if !MYPHONESERVER // second copy: RequestUpdateContact is handled by ProcessUpdateContact in ClientManager.ContactsAndCalls.cs (the form processRequestUpdateContactCallback calls)
            internal async Task<ProtoBuf.IExtensible> ProcessUpdateContact(IClient client, RequestUpdateContact request, IPhoneSystem ps, CancellationToken token)
            {
                return ObjectModel.InvokeOnDNType(client.UserID, (SOLLAVEX.Configuration.Extension ext) =>
                {
                    if (ext == null)
                    {
                        return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                    }
                    try
                    {
                        if (request.Action == ActionType.Updated || request.Action == ActionType.Deleted)
                        {
                            if (!request.NewContact.Id.HasValue)
                            {
                                return Acknowledges.InvalidValue("NewContact.Id", "required parameter is not specified");
                            }
                            PhoneBookEntry pbEntry = ObjectModel.GetCachedObject<PhoneBookEntry, PhoneBookEntryObject>(Entity<PhoneBookEntry, PhoneBookEntryObject>.EntityType, request.NewContact.Id.Value);
                            if (pbEntry == null)
                            {
                                return Acknowledges.ContactNotFound;
                            }
                            if (!String.IsNullOrEmpty(pbEntry.Tag))
                                return Acknowledges.ContactIsReadonly("This contact entry cannot be modified because it was created / syncronized by BRIVOLIA Phone System Company Directory Manager via Microsoft Exchange / LDAP Services. To edit this contact, you need to modify it at Exchange level and wait for BRIVOLIA Phone System Company Directory service to syncronize again.");

                            if (!AllowedToChangeContact(ext, pbEntry))
                            {
                                return Acknowledges.NoPermission("User has no rights to modify company phonebook", default);
                            }

                            if (request.Action == ActionType.Deleted)
                            {
                                DeleteImageContent(pbEntry);
                                pbEntry.Delete();
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(request.NewContact.FirstName) && string.IsNullOrWhiteSpace(request.NewContact.LastName) && string.IsNullOrWhiteSpace(request.NewContact.Company))
                                {
                                    return Acknowledges.RequiredFieldIsEmpty("First name, Last name and Company are empty", "FirstName");
                                }
                                using (var npbEntryObj = pbEntry.Clone() as PhoneBookEntry)
                                {
                                    if (npbEntryObj != null)
                                    {
                                        UpdatePhonebookEntry(npbEntryObj, request);
                                    }
                                }
                            }
                        }
                        else if (request.Action == ActionType.Inserted)
                        {
                            if (string.IsNullOrWhiteSpace(request.NewContact.FirstName) && string.IsNullOrWhiteSpace(request.NewContact.LastName) && string.IsNullOrWhiteSpace(request.NewContact.Company))
                            {
                                return Acknowledges.RequiredFieldIsEmpty("First name, Last name and Company are empty", "FirstName");
                            }

                            SOLLAVEX.Configuration.PhoneBookEntry pbEntry = null;
                            try
                            {
                                using (SOLLAVEX.Configuration.Tenant t = ps.GetTenant())
                                {
                                    if (request.NewContact.ContactType.GetValueOrDefault() == ContactType.CompanyPhonebook)
                                    {
                                        pbEntry = t.CreatePhoneBookEntry();
                                    }
                                    else if (request.NewContact.ContactType.GetValueOrDefault() == ContactType.PersonalPhonebook)
                                    {
                                        pbEntry = ext?.CreatePhoneBookEntry();
                                    }
                                    if (pbEntry != null)
                                    {
                                        UpdatePhonebookEntry(pbEntry, request);
                                    }
                                }
                            }
                            finally
                            {
                                pbEntry?.Dispose();
                            }

                        }
                        else
                        {
                            return Acknowledges.ActionIsNotAllowed(request.Action);
                        }
                        return Acknowledges.Success(null);
                    }
                    catch (PhoneBookValidationException ex)
                    {
                        return Acknowledges.InvalidValue(ex.Field ?? "", ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "ProcessUpdateContact");
                        return Acknowledges.ExceptionOccured(ex, "ProcessUpdateContact");
                    }
                });
            }
#endif

#if !MYPHONESERVER // second copy: used only by the ProcessUpdateContact copy above
            internal async Task AttachNewContactAsync(IClient client, RequestUpdateContact request, IPhoneSystem ps, CrmSearchResult crmSearchResult, CancellationToken token)
            {
                var json = new Lazy<string>(() => JsonConvert.SerializeObject(crmSearchResult));
                var idCnvs = new HashSet<int>();
                if (!string.IsNullOrEmpty(request.NewContact.Number))
                {
                    using (var acs = ArrayDisposerExtension.GetDisposer(ps.GetActiveConnections(), x => x.ExternalParty == request.NewContact.Number))
                    {
                        if (acs.Length != 0)
                        {
                            Log.LogInformation("Attaching new contact to ActiveConnection(s) with the number {Number}", request.NewContact.Number);
                            var data = new Dictionary<string, string> { { "public_crm_contact", json.Value } };
                            foreach (var connection in acs)
                            {
                                try
                                {
                                    ps.AttachConnectionData(connection, data);
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            Log.LogInformation("There is no ActiveConnections with the number {Number} to attach new contact", request.NewContact.Number);
                        }
                        var numberParams = new NpgsqlParameter[]
                        {
                            new NpgsqlParameter<string>("number", request.NewContact.Number),
                            new NpgsqlParameter<string>("userdata", json.Value)
                        };
                        await DBUtils.ExecuteReaderWithParamsAsync<HashSet<int>>("update chat_conversation_member set user_data=:userdata where (user_data is null or user_data='') and (type=2 or type=3) and participant_no=:number returning fkid_conversation;",
                            numberParams,
                            async (dr, ct, records) =>
                            {
                                while (await dr.ReadAsync(ct))
                                {
                                    records.Add((int)dr["fkid_conversation"]);
                                }
                            },
                            idCnvs, token);
                    }
                }
                if (!string.IsNullOrEmpty(request.NewContact.AddressNumberOrData5))
                {
                    var emailParams = new NpgsqlParameter[]
                    {
                        new NpgsqlParameter<string>("email", request.NewContact.AddressNumberOrData5),
                        new NpgsqlParameter<string>("userdata", json.Value)
                    };
                    await DBUtils.ExecuteReaderWithParamsAsync<HashSet<int>>("update chat_conversation_member set user_data=:userdata where (user_data is null or user_data='') and (type=2 or type=3) and participant_email=:email returning fkid_conversation;",
                        emailParams,
                        async (dr, ct, records) =>
                        {
                            while (await dr.ReadAsync(ct))
                            {
                                records.Add((int)dr["fkid_conversation"]);
                            }
                        },
                        idCnvs, token);
                }
                if (idCnvs.Count != 0)
                {
                    var clients = FindSiblingClients(client);
                    if (clients.Any())
                    {
                        foreach (var idCnv in idCnvs)
                        {
                            var party = await ChatManager.ChatPartyInfoById(client.UserID, idCnv, client.DNHash, client, default(CancellationToken));
                            if (party != null && !party.CloseReason.HasValue)
                            {
                                if (party.Recipients.Any(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.Recipient.ExtNumber == client.UserID && !x.IsRemoved.GetValueOrDefault()))
                                {
                                    var response = new ResponseConversationInfo { Conversation = party, IsNew = false };
                                    byte[] bytes = serializer.Serialize(response);
                                    ClientsExtensions.NotifyClientsAsync(clients, response, bytes);
                                }
                            }
                        }
                    }
                }
            }
#endif
        }
    }
}
