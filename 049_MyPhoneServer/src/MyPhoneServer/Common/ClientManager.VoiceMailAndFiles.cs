/*
 * Implements the user-client request handlers. They play voicemails and recordings on the user's
 * phone, delete voicemails and single files, list folder contents and group prompts, report when a
 * request arrived, switch an agent's queue login state and forward conference updates. Every
 * public handler first runs IsRequestValid and returns its acknowledgement unchanged when
 * validation fails. Voicemail handlers read the mailbox list under a lock on clientsHashes. For
 * archived messages they use the remote storage service that the caller's factory creates for the
 * voicemail subsystem. Results go back as IExtensible protobuf messages, mostly acknowledgements,
 * and exceptions are logged and turned into failure acknowledgements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using MyPhone.Notifications;

using SOLLAVEX.Configuration;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using ProtoBuf;
using TalleTra;
using Group = SOLLAVEX.Configuration.Group;
using QueueAgent = SOLLAVEX.Configuration.QueueAgent;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Deletes several voicemails in one batch. Ids missing from the extension's mailbox
            /// are skipped without error. For archived messages the remote copy is removed first
            /// when storage is configured. The database row is queued for deletion whether or not
            /// the archive step succeeded, and the method always reports Success.
            /// </summary>
            private static async Task<IExtensible> DeleteVoiceMails(Extension ext, IEnumerable<int> ids,
                Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService>
                    remoteStorageServiceFactory)
            {
                // Collects the rows so that all of them are removed by a single OMDelete call
                // after the loop.
                var toDelete = new List<Statistics>();
                
                foreach (var id in ids)
                {
                    VoiceMail mail;
                    // The mailbox list is only read while clientsHashes is locked; the lock is
                    // released before the awaited archive call, since an await cannot occur inside
                    // a lock block.
                    lock (clientsHashes)
                    {
                        if (!GetFullVoiceMailBoxInfo(ext).TheList.TryGetValue(id, out mail) || mail == null)
                            continue;
                    }

                    // IsArchived is a nullable flag, so comparing with true treats null the same
                    // as false.
                    if (mail.IsArchived == true)
                    {
                        var remoteStorageService = remoteStorageServiceFactory(_BRIVOLIA.Filesystem.RemoteStorageSubsystem.VMAIL);

                        if (remoteStorageService.IsConfigured())
                        {
                            // A false result is only logged; the database row below is still
                            // removed.
                            if (await remoteStorageService.DeleteFile(ext.Number, mail.Filename))
                                Log.LogTrace("Erased from archive VM.{Id}", id);
                            else
                                Log.LogInformation("Failed to erase from archive VM.{Id}", id);
                        }
                        else
                        {
                            Log.LogWarning("Can't delete archived VM.{Id} as no storage is currently set", id);
                        }
                    }
                    
                    // The row is looked up by id alone, so an id that passed the mailbox check but
                    // has no row simply adds nothing.
                    var dbRow = phonesystem.GetByID("S_VOICEMAIL", id);
                    if (dbRow != null)
                        toDelete.Add(dbRow);
                }

                // Runs once for the whole batch, including when the list is empty.
                CollectionTransactionsHelper.OMDelete(toDelete);
                return Acknowledges.Success();
            }

            /// <summary>
            /// Single-id form of DeleteVoiceMails. It differs in returning FileNotFound when the id
            /// is not in the mailbox and in deleting the row directly instead of batching it.
            /// Archive failures or missing storage still end in Success.
            /// </summary>
            private static async Task<IExtensible> DeleteOneVoiceMail(Extension ext, int id,
                Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService>
                    remoteStorageServiceFactory)
            {
                VoiceMail mail;
                lock (clientsHashes)
                {
                    if (!GetFullVoiceMailBoxInfo(ext).TheList.TryGetValue(id, out mail) || mail == null)
                        return Acknowledges.FileNotFound;
                }

                if (mail.IsArchived == true)
                {
                    var remoteStorageService =
                        remoteStorageServiceFactory(_BRIVOLIA.Filesystem.RemoteStorageSubsystem.VMAIL);

                    if (remoteStorageService.IsConfigured())
                    {
                        if (await remoteStorageService.DeleteFile(ext.Number, mail.Filename))
                            Log.LogTrace("Erased from archive VM.{Id}", id);
                        else
                            Log.LogInformation("Failed to erase from archive VM.{Id}", id);
                    }
                    else
                    {
                        Log.LogWarning("Can't delete archived VM.{Id} as no storage is currently set", id);
                    }
                }

                // The null-conditional call makes a missing database row a no-op rather than an
                // error.
                phonesystem.GetByID("S_VOICEMAIL", id)?.Delete();
                return Acknowledges.Success();
            }

            /// <summary>
            /// Plays a voicemail on the caller's phone. An archived message is first copied from
            /// remote storage into a temporary .wav file. A local message is resolved to a .wav in
            /// the user's voicemail folder. Either path is handed to ProcessRequestPlayFileOnPhone
            /// only if the file exists.
            /// </summary>
            public async Task<IExtensible> processRequestPlayVoiceMailCallback(RequestPlayVoiceMail msg,
                CallbackArgs args,
                Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService>
                    remoteStorageServiceFactory)
            {
                IClient client = args.Client;

                // Validation runs before the Id and client checks, so an invalid request gets
                // IsRequestValid's own acknowledgement.
                if (!IsRequestValid(args, msg, out var result))
                    return result;
                if (!msg.Id.HasValue)
                    return Acknowledges.InvalidValue("Id", "Id is required");
                if (client == null)
                    return Acknowledges.ExtensionNotFound("");

                // The lambda runs only when the client's UserID resolves to an Extension. Its
                // result is null otherwise, which is mapped to ExtensionNotFound at the end.
                var res = await ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, async ext =>
                {
                    string tempName = null;
                    bool handedOver = false;
                    try
                    {
                        // Fetched before the mailbox lookup, so a user without a voicemail folder
                        // gets FileNotFound even for archived messages.
                        string filePath = GetUsersFolder(UsersFolder.VoiceMailFolder, ext.Number);
                        
                        if (filePath == null)
                            return Acknowledges.FileNotFound;

                        VoiceMail vm;
                        lock (clientsHashes)
                        {
                            if (!GetFullVoiceMailBoxInfo(ext).TheList.TryGetValue(msg.Id.Value, out vm) ||
                                vm == null)
                                return Acknowledges.FileNotFound;
                        }

                        if (vm.IsArchived == true)
                        {
                            var remoteStorageService =
                                remoteStorageServiceFactory(_BRIVOLIA.Filesystem.RemoteStorageSubsystem.VMAIL);

                            if (remoteStorageService.IsConfigured())
                            {
                                // OpenFile may return null, in which case filePath stays the
                                // folder path; File.Exists then fails and FileNotFound is
                                // returned.
                                using (var remoteFile = remoteStorageService.OpenFile(ext.Number, vm.Filename))
                                {
                                    if (remoteFile != null)
                                    {
                                        // The ".wav" suffix is appended to the generated temporary
                                        // name.
                                        tempName = Path.GetTempFileName();
                                        filePath = tempName + ".wav";

                                        using (var tempFile = File.OpenWrite(filePath))
                                            await remoteFile.CopyToAsync(tempFile);
                                    }
                                }
                            }
                            else
                            {
                                Log.LogWarning("Can't play archived VM.{Id} as no storage is currently set",
                                    msg.Id);
                            }
                        }
                        else
                        {
                            // The stored extension is replaced with .wav: a Filename of "msg1.mp3"
                            // becomes "<folder>/msg1.wav".
                            filePath = Path.Combine(filePath, Path.GetFileNameWithoutExtension(vm.Filename)) + ".wav";
                        }

                        // The same check covers both branches, including an archived message whose
                        // download did not happen.
                        if (File.Exists(filePath))
                        {
                            var played = await ProcessRequestPlayFileOnPhone(filePath, client);
                            // The phone plays the file after this reply, so a handed-over copy stays.
                            if (played is ResponseAcknowledge { Success: true })
                                handedOver = true;
                            return played;
                        }
                        
                        // Logs the archive flag with the path so a miss can be traced to the local
                        // or remote branch.
                        Log.LogInformation("IsArchived={Value} not found: {Filename}", vm.IsArchived, filePath);
                    }
                    catch (Exception e)
                    {
                        // Any exception falls through to FileNotFound rather than an exception
                        // acknowledgement.
                        Log.LogException(e);
                    }
                    finally
                    {
                        if (tempName != null)
                        {
                            try
                            {
                                File.Delete(tempName);
                                if (!handedOver)
                                    File.Delete(tempName + ".wav");
                            }
                            catch (Exception e)
                            {
                                Log.LogException(e);
                            }
                        }
                    }

                    return Acknowledges.FileNotFound;
                });

                return res ?? Acknowledges.ExtensionNotFound(client?.UserID ?? "");
            }

            /// <summary>
            /// Lists prompt files for a group as paths relative to the IVR prompt root. An unknown
            /// group or an unset IVRPROMPTPATH gives an empty list.
            /// </summary>
            private static List<string> GetPromptFiles(int idGrp)
            {
                var group = phonesystem.GetByID<Group>(idGrp);

                if (group == null)
                    return new List<string>();

                string groupNumber = group.Number;

                // The pattern string may hold several '|'-separated wildcards, which GetFiles
                // applies one at a time.
                string prefix = GetUsersFolderPattern(UsersFolder.GroupPrompts);

                string restBase = phonesystem.GetParameterValue("IVRPROMPTPATH");

                if (restBase == null)
                    return new List<string>();
                // In multi-company mode each group has its own subfolder, so with root "/prompts"
                // and group 800 the search is "/prompts/Custom/800". Otherwise the whole root is
                // searched.
                string searchFolder = phonesystem.IsMultiCompanyMode()
                    ? Path.Combine(restBase, "Custom", groupNumber)
                    : restBase;
                
                var returnValue = new List<string>();

                if (Directory.Exists(searchFolder))
                {
                    // Paths are made relative to restBase, so the multi-company case yields
                    // entries like "Custom/800/welcome.wav" and the single-company case bare file
                    // names.
                    returnValue.AddRange(GetFiles(searchFolder, prefix, SearchOption.TopDirectoryOnly)
                        .Select(x => Path.GetRelativePath(restBase, x)));
                }

                return returnValue;
            }


            /// <summary>
            /// Lists files in one of the user's folders, defaulting to recordings when Folder is
            /// unset. Group prompts take a separate path keyed by IdGroup.
            /// </summary>
            public Task<IExtensible> processRequestGetFolderCallback(RequestGetFolder msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var result))
                    return Task.FromResult(result);

                // A request without a UserID cannot be mapped to a folder, so it fails early.
                if (client.UserID == null)
                    return Task.FromResult((IExtensible) Acknowledges.OperationFailed());

                // what folder to browse
                UsersFolder folder = UsersFolder.RecordingFolder;

                if (msg.Folder.HasValue)
                    folder = msg.Folder.Value;

                try
                {
                    // System administrators are allowed for every folder; the checks below only
                    // run for other users.
                    bool allowed = IsUserSysAdmin(client.DNHash);
                    string filter = GetUsersFolderPattern(folder);

                    if (!allowed)
                    {
                        if (folder is UsersFolder.RecordingFolder or UsersFolder.GroupPrompts)
                        {
                            // For recordings and group prompts a non-admin needs membership in at
                            // least one admin group. A null DN compares as false because a lifted
                            // comparison against null is false.
                            ObjectModel.InvokeOnDNType<DN>(client.UserID,
                                dn => { allowed = dn?.AdminGroups.Count > 0; });
                        }
                        else
                        {
                            // Any folder type not named here stays disallowed for non-admins.
                            if (folder is UsersFolder.VoiceMailFolder or UsersFolder.GreetingsFolder)
                            {
                                //anonymous can play their own voicemais and personal greetings
                                allowed = true;
                            }
                        }
                    }

                    // Group prompts are handled before GetUsersFolder because they belong to a
                    // group, not to the user.
                    if (folder == UsersFolder.GroupPrompts)
                    {
                        if (!allowed)
                            return Task.FromResult((IExtensible) Acknowledges.NoPermission());

                        ResponseGetFolder r = new ResponseGetFolder
                        {
                            Folder = folder
                        };

                        // Without IdGroup the response is an empty list for that folder.
                        if (msg.IdGroup.HasValue)
                            r.Files.AddRange(GetPromptFiles(msg.IdGroup.Value));

                        return Task.FromResult((IExtensible) r);
                    }

                    // A null or empty folder name ends in NoPermission below, the same answer as a
                    // refused user.
                    string folderName = GetUsersFolder(folder, client.UserID);

                    if (allowed && !string.IsNullOrEmpty(folderName))
                    {
                        ResponseGetFolder r = new ResponseGetFolder
                        {
                            Folder = folder
                        };

                        if (Directory.Exists(folderName))
                        {
                            // Only bare file names are returned, unlike the relative paths used
                            // for group prompts.
                            r.Files.AddRange(GetFiles(folderName, filter, SearchOption.TopDirectoryOnly)
                                .Select(x => Path.GetFileName(x)));
                        }

                        return Task.FromResult((IExtensible) r);
                    }

                    return Task.FromResult((IExtensible) Acknowledges.NoPermission());
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return Task.FromResult((IExtensible) Acknowledges.ExceptionOccured(e,
                        "processRequestGetFolderCallback"));
                }
            }

            /// <summary>
            /// Runs Directory.GetFiles once per '|'-separated pattern and concatenates the results.
            /// For example, "*.wav|*.mp3" gives all .wav files followed by all .mp3 files. A file
            /// matching two patterns appears twice.
            /// </summary>
            private static string[] GetFiles(string sourceFolder, string filters, SearchOption searchOption)
            {
                return filters.Split('|').SelectMany(filter => Directory.GetFiles(sourceFolder, filter, searchOption))
                    .ToArray();
            }

            /// <summary>
            /// Deletes one named file from the user's voicemail or voicemail-greetings folder. The
            /// recording folder is refused, and so is any other folder.
            /// </summary>
            public Task<IExtensible> processRequestDeleteFileCallback(RequestDeleteFile msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var result))
                    return Task.FromResult(result);

                //what folder to browse
                UsersFolder folder = UsersFolder.RecordingFolder;

                if (msg.Folder.HasValue)
                    folder = msg.Folder.Value;

                // The handler runs through InvokeOnDNType with the DN for client.UserID, and a
                // null result becomes OperationFailed at the end.
                result = ObjectModel.InvokeOnDNType(client.UserID, (DN dn) =>
                {
                    try
                    {
                        if (dn != null)
                        {
                            bool allowed = false;

                            if (folder == UsersFolder.RecordingFolder)
                            {
                                allowed = false; //personal recordings cannot be removed from here
                            }
                            else
                            {
                                if (folder is UsersFolder.GreetingsFolder
                                    or UsersFolder.VoiceMailFolder) //anonymous can play their own voicemais and personal greetings
                                    allowed = true;
                            }

                            if (allowed)
                            {
                                // An empty File name falls through to NoPermission rather than
                                // FileNotFound.
                                if (!string.IsNullOrEmpty(msg.File))
                                {
                                    string folderName = GetUsersFolder(folder, client.UserID);

                                    if (folderName == null)
                                        return Acknowledges.FileNotFound;
                                    
                                    // Only the last segment of the requested name is kept, so
                                    // "sub/x.wav" resolves to "<folderName>/x.wav".
                                    string fileName = Path.Combine(folderName, Path.GetFileName(msg.File));

                                    if (File.Exists(fileName))
                                    {
                                        File.Delete(fileName);
                                        return Acknowledges.Success("File has been successfully deleted");
                                    }

                                    return Acknowledges.FileNotFound;
                                }
                            }

                            return Acknowledges.NoPermission();
                        }

                        return Acknowledges.NoPermission();
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e);
                        return Acknowledges.ExceptionOccured(e, "processRequestDeleteFileCallback");
                    }
                });

                return Task.FromResult(result ?? Acknowledges.OperationFailed());
            }

            /// <summary>
            /// Plays a system recording by id. The lookup is filtered by the caller's UserID, the
            /// first match's RecordingUrl is combined with the CALLRECORDSROOT parameter, and the
            /// file is sent to the phone only if it exists.
            /// </summary>
            public async Task<IExtensible> processRequestPlayRecordingCallback(RequestPlayRecording msg,
                CallbackArgs args,
                _BRIVOLIA.Recordings.IRecordings recordings)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var result))
                    return result;

                try
                {
                    if (msg.Id == null)
                        return Acknowledges.FileNotFound;

                    var recs = await recordings.Lookup(callTypeFilter: _BRIVOLIA.Recordings.RecordingCallTypeFilter.SystemRecording,
                        visibleToDn: client.UserID,
                        id_recording: msg.Id.Value);

                    // An empty lookup result means there is no matching recording for this user
                    // and id.
                    if (recs.Count == 0)
                        return Acknowledges.FileNotFound;

                    var recPath = phonesystem.GetParameterValue("CALLRECORDSROOT");

                    if (recPath == null)
                        return Acknowledges.FileNotFound;

                    // When several recordings match, only the first is used.
                    var filename = Path.Combine(recPath, recs.First().RecordingUrl);

                    if (File.Exists(filename))
                        return await ProcessRequestPlayFileOnPhone(filename, client);

                    return Acknowledges.FileNotFound;
                }
                catch (Exception ex)
                {
                    // Logged as a warning here, unlike the other handlers that use LogException.
                    Log.LogWarning("processRequestPlayRecordingCallback(): Exception: {Exception}", ex);
                    return Acknowledges.ExceptionOccured(ex, "processRequestPlayRecordingCallback");
                }
            }

            /// <summary>
            /// Echoes the request's arrival time, as recorded in CallbackArgs, so the client can
            /// compare it with its own clock.
            /// </summary>
            public Task<IExtensible> processRequestServerTimeCallback(RequestServerTime msg, CallbackArgs args)
            {
                if (!IsRequestValid(args, msg, out var result))
                    return Task.FromResult(result);

                return Task.FromResult((IExtensible) new ResponseServerTime
                {
                    ArrivedAtServerLocalUTCtime = args.DtUtcArrived,
                    ArrivedAtMSecs = args.DtUtcArrived.Millisecond
                });
            }

            /// <summary>
            /// Logs an agent in or out of one queue. AgentId defaults to the caller. A change to
            /// another agent requires the caller to be a manager of that queue, and the agent must
            /// belong to the queue and resolve to an extension.
            /// </summary>
            public Task<IExtensible> processRequestSetQueueStatusCallback(RequestSetQueueStatus req, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, req, out var result))
                    return Task.FromResult(result);

                try
                {
                    if (req.QueueId == null)
                        return Task.FromResult((IExtensible) Acknowledges.RequiredFieldIsEmpty(
                            "Required fields are empty", nameof(RequestSetQueueStatus.QueueId)));

                    if (req.NewQueueStatus == null)
                        return Task.FromResult((IExtensible) Acknowledges.RequiredFieldIsEmpty(
                            "Required fields are empty", nameof(RequestSetQueueStatus.NewQueueStatus)));

                    int agentHash = client.DNHash;

                    if (req.AgentId != null)
                        agentHash = req.AgentId.Value;

                    // The hash is resolved through the object cache; an unknown hash gives a null
                    // extension number and ends in NoPermission.
                    string agentExtension = ObjectModel.GetCachedObject<DN, DNObject>(DNObject.EntityType, agentHash)
                        ?.Number;

                    QueueStat qs = allQueues.GetQueueStat(req.QueueId.Value);

                    // Any failed condition here, or in the manager check below, returns
                    // NoPermission instead of a more specific error.
                    if (agentExtension != null && qs != null && qs.IsAgent(agentHash))
                    {
                        if (agentHash == client.DNHash || qs.IsManager(client.DNHash))
                        {
                            result = ObjectModel.InvokeOnDNType(agentExtension, (Extension ext) =>
                            {
                                if (ext == null)
                                    return Acknowledges.ExtensionNotFound(agentExtension);

                                // Membership is matched by queue number, not by the queue id from
                                // the request.
                                QueueAgent queueAgent =
                                    ext.QueueMembership.FirstOrDefault(x => x.Queue.Number == qs.Number);

                                if (queueAgent == null)
                                {
                                    return Acknowledges.InvalidValue(nameof(req.QueueId),
                                        "DN " + ext.Number + " is not an agent of the queue " + qs.Number);
                                }

                                // When the extension is globally logged out and the request is a
                                // login, the extension becomes globally logged in and every
                                // membership is first marked logged out. Only the requested queue
                                // is then switched on. For example, an agent in queues 800 and 801
                                // asking to join 800 ends with 800 logged in and 801 logged out.
                                if (ext.QueueStatus == QueueStatusType.Logout)
                                {
                                    if (req.NewQueueStatus.Value) //is an attempt to turn from logged-out to logged-in
                                    {
                                        ext.QueueStatus = QueueStatusType.LoggedIn;
                                        foreach (var queue in ext.QueueMembership)
                                        {
                                            queue.QueueStatus = QueueStatusType.Logout;
                                        }
                                    }
                                }

                                // When the current state already matches the request, Success is
                                // returned without calling Save. This also skips saving the
                                // global-status change made just above, when that queue was
                                // already logged in.
                                if ((queueAgent.QueueStatus == QueueStatusType.LoggedIn) ==
                                    req.NewQueueStatus.Value) //no changes to do
                                    return Acknowledges.Success();

                                queueAgent.QueueStatus = (req.NewQueueStatus.Value)
                                    ? QueueStatusType.LoggedIn
                                    : QueueStatusType.Logout;

                                // Save persists both the membership change and any global
                                // QueueStatus change made earlier in this call.
                                ext.Save();
                                return Acknowledges.Success();
                            });

                            return Task.FromResult(result ?? Acknowledges.OperationFailed());
                        }
                    }

                    return Task.FromResult((IExtensible) Acknowledges.NoPermission());
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return Task.FromResult((IExtensible) Acknowledges.ExceptionOccured(e,
                        "processRequestSetQueueStatusCallback"));
                }
            }

            /// <summary>
            /// Forwards a conference state update from the client to the shared conference registry
            /// and returns whatever message it produces.
            /// </summary>
            public Task<IExtensible> processConferenceStateCallback(ConferenceState message, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var result))
                    return Task.FromResult(result);

                return Task.FromResult(ClientManager.allConferences.NotifyExternalUpdate(message, client));
            }

            /// <summary>
            /// The "target" field is a comma-separated list of user IDs. A client matches only on a
            /// whole entry, so "100,101" accepts UserID 101 but not 10.
            /// </summary>
            private static bool ClientIsModerator(Statistics cs, IClient client)
            {
                return cs.GetHashCode() == 0 ||
                       cs["target"].Split(',').Contains(client.UserID);
            }

            /// <summary>
            /// Builds new mail settings from the configuration root on every read, so the current
            /// sender address is returned each time.
            /// </summary>
            private static string MailServerFromAddress { get { return new _BRIVOLIA.Mail.MailSettings(PhoneSystem.Root).FromAddress; } }
        }
    }
}
