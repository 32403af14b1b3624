/*
 * Answers client requests for a contact directory lookup, the client's own data, per-user file
 * upload and download, and extension status changes. Each handler takes a decoded request and the
 * calling IClient, whose UserID and DNHash limit what it may read or change. Most handlers catch
 * exceptions and return an acknowledgement instead of throwing, so a protobuf reply still goes
 * back. Voicemail download reads the mailbox under the shared clientsHashes lock and can fetch
 * archived items asynchronously from remote storage.
 */
using _BRIVOLIA.Filesystem;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Http;
using MyPhoneServer.Bridges;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using HttpClient = MyPhoneServer.Http.HttpClient;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        private static IExtensible ProcessLookupContact(RequestLookupContact request, IClient client)
        {
            Log.LogDebug("Lookup contact: {Data}", request);
            try
            {
                // A request carrying only ExtIncluded=true, with no input, no offset and every
                // other filter unset, takes the older lookup path unless single-group mode is on.
                if (!IsSingleGroupMode
                    && request is { ExtIncluded: true, Count: null, MustHaveEmail: null, SearchBridge: null, SearchBy: null, SearchCompany: null, SearchPersonal: null, SortBy: null }
                    && string.IsNullOrEmpty(request.Input)
                    && (request.Offset ?? 0) == 0)
                {
                    Log.LogDebug("OldLookup method used");
                    return LookupCollection.OldLookup(client.DNHash);
                }

                // A null option mask is passed through unchanged so that Lookup can apply its own
                // default, unless HideCrmContacts replaces it just below.
                ContactOptionMask? musk = request.IncludePersonalOptions is null ? null : (ContactOptionMask)request.IncludePersonalOptions;
                ContactOptionMask? muskCompany = request.IncludeCompanyOptions is null ? null : (ContactOptionMask)request.IncludeCompanyOptions;
                // When CRM contacts are hidden, each list the client left unconstrained is limited
                // to Company and Internal entries.
                if (musk is null && HideCrmContacts)
                    musk = ContactOptionMask.CO_BRIVOLIA;
                if (muskCompany is null && HideCrmContacts)
                    muskCompany = ContactOptionMask.CO_BRIVOLIA;

                var response = new ResponseLookup();
                // With no SearchBy, the input is matched against number, first name and last name.
                var mask = (SearchByMask?)request.SearchBy ?? (SearchByMask.SBM_ExtNumber | SearchByMask.SBM_OtherNumber | SearchByMask.SBM_FirstName | SearchByMask.SBM_LastName);
                // A missing SysExtsMask becomes 0, and then the queue availability step below is
                // skipped.
                var sysDnMask = (DnType)(request.SysExtsMask ?? 0);
                var resultTemp = LookupCollection.Lookup(
                    request.ExtIncluded ?? false,
                    request.SearchBridge ?? false,
                    request.SearchCompany ?? true,
                    request.SearchPersonal ?? true,
                    sysDnMask,
                    request.Input?.Trim() ?? "",
                    request.MustHaveEmail ?? false,
                    request.MustHaveMobile ?? false,
                    mask,
                    client.DNHash,
                    muskCompany,
                    musk);

                // TotalCount holds every match before paging, so a client can size its pages even
                // when it asks for a slice.
                response.TotalCount = resultTemp.Count;
                // Count=0 asks only for the total, so no entries are sorted or copied.
                if (request.Count == 0)
                    return response;

                // For queue contacts, AvailableForTransfer is set to true only if the queue exists
                // and at least one of its agents is logged in.
                if ((sysDnMask & DnType.Queue) == DnType.Queue)
                {
                    foreach (var contact in resultTemp.Where(x => (x.DnType & DnType.Queue) == DnType.Queue))
                    {
                        contact.ExtensionNumber.InvokeOnDNType<bool?, Queue>(q => contact.AvailableForTransfer = q is not null && q.QueueAgentsSet.Any(x => LoggedIn(x)));
                    }
                }

                // The default order uses the contacts' own comparison, and a name sort falls back
                // to that comparison for equal names.
                var ordered = request.SortBy switch
                {
                    null => resultTemp.OrderBy(x => x),
                    SortContactsBy.FirstName => resultTemp.OrderBy(x => x.DisplayFirstLast).ThenBy(x => x),
                    SortContactsBy.LastName => resultTemp.OrderBy(x => x.DisplayLastFirst).ThenBy(x => x),
                    _ => resultTemp.OrderBy(x => x).ThenBy(x => x.DisplayFirstLast)
                };

                // With neither Offset nor Count set, the whole ordered result is returned.
                if (request.Offset is null && request.Count is null)
                {
                    response.Entries.AddRange(ordered);
                }
                else
                {
                    // A negative offset counts as 0, and an offset at or past the end returns no
                    // entries but keeps TotalCount.
                    var start = Math.Max(0, request.Offset ?? 0);
                    if (start >= resultTemp.Count)
                        return response;

                    // For example, 25 matches with Offset 20 and Count 10 give start 20 and count
                    // Min(10, 5) = 5, so entries 20 to 24 are returned.
                    var count = Math.Max(0, request.Count ?? resultTemp.Count);
                    count = Math.Min(count, resultTemp.Count - start);
                    if (count <= 0)
                        return response;

                    // ToList runs the sort once so that GetRange can take the page by index.
                    response.Entries.AddRange(ordered.ToList().GetRange(start, count));
                }

                Log.LogDebug("{Count} contacts are returned", response.Entries.Count);
                return response;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ProcessLookupContact", 5280);
                return Acknowledges.ExceptionOccured(ex, "ProcessLookupContact", 5281);
            }
        }


        /// <summary>
        /// Returns true only when the route resolves to a Group that reports itself offline, and a
        /// missing or non-group DN gives false.
        /// </summary>
        private static bool ForcedOffline(string route)
        {
            return route.InvokeOnDNType<bool, DN>(dn => dn is Group g && g.IsOffline());
        }

        internal static IExtensible ProcessRequestMyInfo(RequestMyInfo request, IClient client, ICrmProcessorFactory crmProcessorFactory)
        {
            // The state pushed to a user (as ClientManager.MyInfoAndCallRequests.cs's copy does for the "extension"
            // route): the extension, push subscriptions and voicemail box, then groups, queues,
            // conferences and the meeting state; then messages to the user are marked delivered.
            ResponseAcknowledge cxn(DN dn)
            {
                switch (dn)
                {
                    case SOLLAVEX.Configuration.Extension extension:
                        lock (clientsHashes)
                        {
                            var e = GetMyExtensionInfo(extension);
                            e.Subscriptions = PushStorage.GetFullState(extension.Number);
                            e.VoiceMailBox = GetFullVoiceMailBoxInfo(extension);
                            NotifyClient(client, e);
                            e.Subscriptions = null;
                            e.VoiceMailBox = null;
                            groupsUpdater.QueueFullState(client);
                            NotifyClient(client, allQueues.GetFullQueueStat(client.DNHash));
                            NotifyClient(client, allConferences.GetFullState(client.DNHash));
                        }
                        MyPhoneServer.Bridges.BridgeManager.CheckReceiver(client, client.DNHash);
                        var meeting = ObjectModelCache.ScheduledConfStorage.MeetingByExtension(client.UserID);
                        if (meeting != null && meeting.Id.HasValue && _meetingStates.TryGetValue(meeting.Id.Value, out var state) && state != 0)
                            NotifyClient(client, new MeetingStateNotification() { State = state, IsQuickMeeting = meeting.IsQuickMeeting });
                        ChatManager.SetMyMessagesAsDelivered(extension.Number);
                        return Acknowledges.Success();
                    case ExternalLine:
                        return Acknowledges.Success();
                    default:
                        client.Disconnect();
                        return Acknowledges.ExtensionNotFound(client.UserID);
                }
            }

            // Run once the notification channel is connected: the user's state.
            void cxm() => ObjectModel.InvokeOnDNType<ResponseAcknowledge, DN>(client.UserID, cxn);

            // An anonymous visitor: the conversation with the DN it came for (its route), as
            // ClientManager.MyInfoAndCallRequests.cs's copy opens it for a website route.
            async Task cxp()
            {
                try
                {
                    var route = (client.Session["AnonymousOwner"] ?? client.Session["DN"]) as string;
                    var party = string.Join(':', new List<string> { $"{client.UserID}@webrtc", route }.OrderBy(x => x));
                    await ChatManager.GetOrCreateConversation(new RequestCreateConversation()
                    {
                        Party = party,
                        UserData = client.Session["CRM_CONTACT"]?.ToString()
                    }, client, crmProcessorFactory, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }

            // The client must be an HttpClient, because the cast throws for any other IClient and
            // this method has no catch.
            HttpClient httpClient = (HttpClient)client;
            // Until the notification channel is connected, cxm is stored as PushInitialData and
            // success is returned without checking the session. The client's monitor is the one the
            // stream's start holds while it attaches the handler and runs PushInitialData, so the
            // state is pushed once either way.
            lock (httpClient)
            if (httpClient.NotificationConnected == false)
            {
                httpClient.PushInitialData = cxm;
                return Acknowledges.Success();
            }

            var session = client.Session;
            // A client with no session or user id gets no data.
            if (session == null || client.UserID == null)
                return Acknowledges.NoPermission();

            switch (session.ClientType)
            {
                case ClientTypes.Anonymous:
                    {
                        // The AnonymousOwner session value takes precedence over DN, and a route
                        // containing '*' skips cxp while still returning success.
                        var route = (session["AnonymousOwner"] ?? session["DN"]) as string;
                        if (route?.Contains('*') == true)
                            break;

                        // cxp runs on the thread pool, so the reply does not wait for it to
                        // finish.
                        Task.Run(cxp);
                        break;
                    }
                case ClientTypes.WmBridge:
                    // If no bridge is registered for this DNHash, nothing happens and the request
                    // still succeeds.
                    WmBridge.GetBridge(client.DNHash)?.RequestMyInfoReceived();
                    break;
                case ClientTypes.Extension:
                case ClientTypes.Mobile:
                case ClientTypes.MobileNative:
                    {
                        // Users with a connected stream get their state now; mobile clients get the acknowledgement produced by cxn for their own DN,
                        // and a null result becomes NoPermission.
                        return ObjectModel.InvokeOnDNType<ResponseAcknowledge, DN>(client.UserID, cxn)
                            ?? Acknowledges.NoPermission();
                    }
                case ClientTypes.Reserved:
                    return Acknowledges.NoPermission();
            }

            // Client types with no case of their own, and anonymous or bridge clients after their
            // work, all get success.
            return Acknowledges.Success();
        }

        private static ResponseAcknowledge ProcessPutFile(RequestPutFile r, IClient client)
        {
            try
            {
                // Checks run in order: folder present, file name present, folder writable, then
                // user folder available.
                if (r.Folder == null)
                    return Acknowledges.RequiredFieldIsEmpty("Parameters Folder and FileName must be specified", "Folder");

                if (string.IsNullOrEmpty(r.FileName) && r.Folder != UsersFolder.ConfigurationFolder)
                    return Acknowledges.RequiredFieldIsEmpty("Parameters Folder and FileName must be specified", "FileName");

                // Only greetings and notification sounds can be uploaded, and every other folder
                // is rejected here.
                if (r.Folder.Value is not (UsersFolder.GreetingsFolder or UsersFolder.NotificationsFolder))
                    return Acknowledges.InvalidValue("Folder", "Operation is not supported");

                var userDir = GetUsersFolder(r.Folder.Value, client.UserID);
                if (userDir == null)
                    return Acknowledges.NoPermission();

                if (r.Folder.Value is UsersFolder.GreetingsFolder)
                {
                    // The extension comparison is case-sensitive, so "hello.WAV" is rejected while
                    // "hello.wav" is accepted.
                    if (Path.GetExtension(r.FileName) != ".wav")
                        return Acknowledges.InvalidValue("FileName", "Unsupported file extension");

                    using (var ms = new MemoryStream(r.Content))
                    {
                        // The content is parsed as a WAV header and has to pass the playback check
                        // before anything is written.
                        var header = WavHeader.TryRead(ms);
                        if (header?.IsSupportedAudio(SupportedAudioCheckReason.Playback) != true)
                            return Acknowledges.InvalidMedia("WARNINGS.SUPPORTED_MEDIA_FORMAT_WAV");
                    }

                    // GetFileName drops any directory part of the client's name, so "x/hello.wav"
                    // is stored as "hello.wav" directly in the user folder.
                    var path = Path.Combine(userDir, Path.GetFileName(r.FileName));
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null)
                        Directory.CreateDirectory(dir);

                    // An existing file with the same name is overwritten.
                    File.WriteAllBytes(path, r.Content);
                }
                else if (r.Folder.Value is UsersFolder.NotificationsFolder)
                {
                    // The folder pattern is split on '|' and each entry is compared
                    // case-insensitively with "*" plus the extension, so with "*.wav|*.mp3" an
                    // upload named "Ring.MP3" is accepted.
                    if (!GetUsersFolderPattern(UsersFolder.NotificationsFolder).Split('|').Any(e => string.Equals(e, "*" + Path.GetExtension(r.FileName), StringComparison.OrdinalIgnoreCase)))
                        return Acknowledges.InvalidValue("FileName", "Unsupported file extension");

                    var path = Path.Combine(userDir, Path.GetFileName(r.FileName));
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null)
                        Directory.CreateDirectory(dir);

                    File.WriteAllBytes(path, r.Content);
                }

                return Acknowledges.Success();
            }
            catch (Exception ex)
            {
                // Failures such as I/O errors are logged and returned to the client as an
                // exception acknowledgement.
                Log.LogException(ex, "ProcessPutFile", 5602);
                return Acknowledges.ExceptionOccured(ex, "ProcessPutFile", 5603);
            }
        }

        private static async Task<IExtensible> ProcessRequestGetFile(RequestGetFile r, IClient client, IPhoneSystem phoneSystem, Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
        {
            try
            {
                if (client.UserID is null)
                    return Acknowledges.OperationFailed();

                if (r.Folder is null)
                    return Acknowledges.RequiredFieldIsEmpty("Parameters Folder and FileName must be specified", "Folder");

                if (r.Folder is UsersFolder.VoiceMailFolder)
                {
                    // A voicemail can be requested by file name or by ItemId, and a name that is
                    // empty but not null still passes this check.
                    if (r.FileName == null && r.ItemId == null)
                        return Acknowledges.RequiredFieldIsEmpty("Either FileName or ItemId must be specified", "FileName");
                }
                else if (string.IsNullOrEmpty(r.FileName) && r.Folder.Value != UsersFolder.ConfigurationFolder)
                {
                    return Acknowledges.RequiredFieldIsEmpty("Parameter FileName must be specified", "FileName");
                }

                // The user's folder has to exist on disk before any file in it is resolved.
                var path = GetUsersFolder(r.Folder.Value, client.UserID);
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    return Acknowledges.InvalidValue("Folder", "Requested folder is not found.");

                string file = "";
                if (r.Folder.Value is UsersFolder.ConfigurationFolder)
                {
                    bool notfound = false;
                    // The callback cannot return from this method, so the notfound flag carries a
                    // missing extension out of it.
                    client.UserID.InvokeOnDNType<Extension>(ext =>
                    {
                        if (ext is null)
                        {
                            notfound = true;
                            return;
                        }

                        // If ClientSettFName is unset, the path is the folder itself, and
                        // File.Exists then fails, giving FileNotFound.
                        file = Path.Combine(path, ((DN)ext).GetPropertyValue("ClientSettFName") ?? "");
                    });
                    if (notfound)
                        return Acknowledges.ExtensionNotFound(client.UserID);
                }
                else if (r.Folder.Value is UsersFolder.RecordingFolder) // check if SEERECORDING is set
                {
                    // Recordings are readable only when the user's SEERECORDING property is
                    // exactly "1"; otherwise file stays empty and NoPermission is returned.
                    client.UserID.InvokeOnDNType<DN>(dn =>
                    {
                        if (dn is not null && "1".Equals(dn.GetPropertyValue("SEERECORDING")))
                            file = Path.Combine(path, Path.GetFileName(r.FileName));
                    });
                    if (string.IsNullOrEmpty(file))
                        return Acknowledges.NoPermission();
                }
                else if (r.Folder is UsersFolder.VoiceMailFolder)
                {
                    // The extension is disposed when the method returns, after the remote read has
                    // finished.
                    using var ext = phoneSystem.GetDNByNumber(client.UserID) as Extension;
                    if (ext is null)
                        return Acknowledges.ExtensionNotFound(client.UserID);

                    VoiceMail vm;
                    // The mailbox is read under clientsHashes, the lock shared with other code
                    // that uses the mailbox cache.
                    lock (clientsHashes)
                    {
                        var vmbox = GetFullVoiceMailBoxInfo(ext).TheList;
                        // ItemId is used when present; otherwise the first entry with the same
                        // file name is chosen.
                        if (r.ItemId is not null)
                            vmbox.TryGetValue(r.ItemId.Value, out vm);
                        else
                            vm = vmbox.FirstOrDefault(x => x.Value.Filename == r.FileName).Value;
                    }

                    if (vm is null)
                        return Acknowledges.FileNotFound;

                    // An archived voicemail is read only from the archive storage, keyed by
                    // extension number and file name, and the whole file is buffered in memory.
                    if (vm.IsArchived == true)
                    {
                        var remoteStorageService = remoteStorageServiceFactory(RemoteStorageSubsystem.VMAIL);
                        if (remoteStorageService.IsConfigured())
                        {
                            using (var remoteFile = remoteStorageService.OpenFile(ext.Number, vm.Filename))
                            {
                                if (remoteFile is not null)
                                {
                                    using var memStream = new MemoryStream();
                                    await remoteFile.CopyToAsync(memStream);

                                    return new ResponseFile { Content = memStream.ToArray() };
                                }
                            }
                        }
                        else
                        {
                            Log.LogWarning("Can't donwload archived VM.{Id} as no storage is currently set", vm.Id);
                        }

                        // either storage (setting) or the file itself in the archived (remote storage)
                        return Acknowledges.FileNotFound;
                    }
                    else
                    {
                        // A voicemail that is not archived is read from the local folder, with any
                        // directory part of its stored name removed.
                        file = Path.Combine(path, Path.GetFileName(vm.Filename));
                    }
                }
                else
                {
                    file = Path.Combine(path, Path.GetFileName(r.FileName));
                }

                // Any path that was never set or has no file behind it gives FileNotFound.
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return Acknowledges.FileNotFound;

                return new ResponseFile() { Content = File.ReadAllBytes(file) };
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ProcessRequestGetFile", 5719);
                // Exceptions here are reported as FileNotFound, not as the exception
                // acknowledgement that upload returns.
                return Acknowledges.FileNotFound;
            }
        }

        private static ResponseAcknowledge ProcessRequestChangeStatus(RequestChangeStatus r, IClient client)
        {
            if (client.UserID is null)
                return Acknowledges.OperationFailed();

            // A null result from the lookup becomes OperationFailed.
            return client.UserID.InvokeOnDNType<ResponseAcknowledge, Extension>(ext =>
            {
                if (ext is null)
                {
                    Log.LogError("Extension {Extension} is not found (deleted?)", client.UserID);
                    return Acknowledges.ExtensionNotFound(client.UserID);
                }

                // With no target, callers change their own status without any rights check.
                if (string.IsNullOrEmpty(r.TargetExtension))
                    return DoChangeStatusFor(ext, r, client.UserID);

                // Collects the hash codes of groups where the caller's cumulative rights allow
                // assign/clear operations.
                var hasRights = new HashSet<int>(ext.GroupMembership.Where(x => x.CumulativeRights.assignClearOperations == true).Select(y => y.Group.GetHashCode()));
                return r.TargetExtension.InvokeOnDNType<ResponseAcknowledge, Extension>(target =>
                {
                    if (target is null)
                    {
                        Log.LogError("Extension {Extension} is not found (deleted?)", r.TargetExtension);
                        return Acknowledges.ExtensionNotFound(r.TargetExtension);
                    }

                    // The target may be changed only if it belongs to one of those groups; for
                    // example, a caller with rights in group A and none in B can change a member
                    // of A but not one who is only in B.
                    return target.GroupMembership.Any(x => hasRights.Contains(x.Group.GetHashCode()))
                        ? DoChangeStatusFor(target, r, client.UserID)
                        : Acknowledges.NoPermission($"{client.UserID} don't have rights to change status of extension {r.TargetExtension}");
                });
            }) ?? Acknowledges.OperationFailed();
        }
    }
}
