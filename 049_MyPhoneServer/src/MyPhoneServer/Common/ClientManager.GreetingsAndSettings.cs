/*
 * Handles web-client requests for one connected client. Each handler takes a protobuf request plus
 * CallbackArgs, rejects it early through IsRequestValid, and always answers with an IExtensible
 * wrapped in a Task; that answer is either an acknowledgement or a typed response. Call-control
 * handlers find the live connection with FindCallConnection and pass a string-keyed parameter
 * dictionary to ObjectModel.Invoke. Per-user settings handlers do their work inside
 * ObjectModel.InvokeOnDNType for the caller's UserID and turn a null result into a failure
 * acknowledgement. Exceptions are logged and returned as ExceptionOccured acknowledgements instead
 * of being rethrown.
 */
#pragma warning disable CS1591, CS1573, CS8632, CS8767, CA1822, CA1861, IDE0060, IDE1006
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using _BRIVOLIA.Recordings;
using _BRIVOLIA.UserData;
using GenericUtilsNet;
using LoggerNet;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Newtonsoft.Json;
using Npgsql;
using ProtoBuf;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Directory = System.IO.Directory;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Moves parties of one of the caller's calls into a conference room by handing the
            /// call and connection ids to the object model. Success is returned as soon as
            /// ObjectModel.Invoke returns without throwing.
            /// </summary>
            public Task<IExtensible> processRequestJoinCallParticipantsToConferenceCallback(RequestJoinCallParticipantsToConference msg, CallbackArgs args)
            {
                IClient client = args.Client;

                // IsRequestValid fills response with the rejection to send back, so that response
                // is returned unchanged when validation fails.
                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                // UserID is needed below both for the default PIN and as the joinedby value, so a
                // client without one is refused before any connection lookup.
                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                var message = msg;
                try
                {
                    // The connection must exist for this client and allow CC_Transfer. When it
                    // does not, ar carries the acknowledgement that explains why, and that is sent
                    // back as is. IsLocal counts as false when the request omits it.
                    ActiveConnection? cc = FindCallConnection(client, message.LocalConnectionId, message.IsLocal ?? false, ConnectionCapabilities.CC_Transfer, out var ar);
                    if (cc == null)
                        return Task.FromResult((IExtensible)ar);

                    // Permission is checked against the PIN exactly as requested. A request
                    // without a PIN is therefore checked with null, before the default below is
                    // filled in.
                    if (!CanControlConference(client, message.ConferencePIN))
                        return Task.FromResult((IExtensible)Acknowledges.NoPermission());

                    // With no PIN given, the caller's personal room is used: for UserID 101 the
                    // PIN becomes *101. This writes back into the incoming message object.
                    if (message.ConferencePIN == null)
                        message.ConferencePIN = "*" + client.UserID;

                    // The dial destination is the configured conference gateway dial code followed
                    // by the PIN, so with PIN *101 it is that code plus *101. Participants
                    // defaults to THIS_CONNECTION and is sent as its numeric enum value, because
                    // every parameter is a string.
                    var para = new Dictionary<string, string>
                    {
                        {"destination", phonesystem.GetParameterValue("DIALCODECONFGATEWAY") + message.ConferencePIN},
                        {"joinedby", client.UserID},
                        {"lid", cc.CallConnectionID.ToString()},
                        {"cid", cc.CallID.ToString()},
                        {"participants", ((int) (message.Participants ?? OptConnectParticipant.THIS_CONNECTION)).ToString()}
                    };
                    ObjectModel.Invoke("move_participants_to_conference", para);

                    return Task.FromResult((IExtensible)Acknowledges.Success());
                }
                catch (Exception e)
                {
                    // Any failure in the lookup, the permission check or the invoke ends here and
                    // is reported to the client rather than rethrown.
                    Log.LogException(e, "processRequestJoinCallParticipantsToConferenceCallback");
                    return Task.FromResult((IExtensible)Acknowledges.ExceptionOccured(e, "processRequestJoinCallParticipantsToConferenceCallback"));
                }
            }

            /// <summary>
            /// Validates the request, then shares the recording logic with
            /// processRequestRecordCallCallback through DoControlCallRecording.
            /// </summary>
            public Task<IExtensible> processRequestControlCallRecordingCallback(RequestControlCallRecording msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                return DoControlCallRecording(client, msg);
            }

            /// <summary>
            /// Starts or changes recording of one active call through the callrec-start object
            /// model command. Both recording handlers end here, so a change to permissions or
            /// parameters here affects both.
            /// </summary>
            private static Task<IExtensible> DoControlCallRecording(IClient client, RequestControlCallRecording message)
            {
                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                try
                {
                    // Recording control is gated on the same CC_Transfer capability as conference
                    // joins.
                    ActiveConnection? cc = FindCallConnection(client, message.LocalConnectionId, message.IsLocal ?? false, ConnectionCapabilities.CC_Transfer, out var ar);
                    if (cc == null)
                        return Task.FromResult((IExtensible)ar);

                    // The call counts as the caller's own when the connection's DN hashes to the
                    // client's DNHash. Any other DN means the client is recording another
                    // extension's call.
                    bool isOwnRec = cc.DN.GetHashCode() == client.DNHash;

                    // Only on an enterprise license does the DN's ALLOW_OWN_RECORDINGS property
                    // restrict own recordings. A missing property counts as "1", so recording is
                    // allowed; any other value, such as "0", yields OwnRecordingsDenied. Recording
                    // another DN's call skips this check.
                    if (License.IsEnterprise && isOwnRec)
                    {
                        string? own_recordings_allowed = cc.DN.GetPropertyValue("ALLOW_OWN_RECORDINGS") ?? "1";
                        if (own_recordings_allowed != "1")
                            return Task.FromResult((IExtensible)Acknowledges.OwnRecordingsDenied);
                    }

                    var parms = new Dictionary<string, string>
                    {
                        {"cid", cc.CallID.ToString()},
                        {"dn", cc.DN.Number},
                    };
                    // requestedby is added only when recording another DN's call; for own calls
                    // the parameters carry just cid and dn plus the optional entries.
                    if (!isOwnRec)
                        parms["requestedby"] = client.UserID;

                    // Folder and action are optional and are left out of the dictionary when
                    // absent. RecAction is sent as its integer enum value.
                    if (message.Folder != null)
                        parms["folder"] = message.Folder;

                    if (message.RecAction != null)
                        parms["action"] = ((int) message.RecAction.Value).ToString();

                    ObjectModel.Invoke("callrec-start", parms);

                    return Task.FromResult((IExtensible) Acknowledges.Success());
                }
                catch (Exception e)
                {
                    Log.LogException(e, "DoControlCallRecording");
                    return Task.FromResult((IExtensible)Acknowledges.ExceptionOccured(e, "DoControlCallRecording"));
                }
            }

            /// <summary>
            /// The request is rebuilt as a RequestControlCallRecording that carries the connection
            /// id, IsLocal and Folder but no RecAction, so the action parameter is never sent from
            /// this path.
            /// </summary>
            public Task<IExtensible> processRequestRecordCallCallback(RequestRecordCall msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                return DoControlCallRecording(client, new RequestControlCallRecording {LocalConnectionId = msg.LocalConnectionId, IsLocal = msg.IsLocal, Folder = msg.Folder});
            }

            /// <summary>
            /// Lists the caller's chat conversations. The chat switch is checked before request
            /// validation, so while chat is disabled every such request gets ChatIsDisabled
            /// whatever it contains.
            /// </summary>
            public Task<IExtensible> processRequestMyChatPartiesCallback(RequestMyChatParties msg, CallbackArgs args)
            {
                if (!ChatAllowed)
                    return Task.FromResult((IExtensible)Acknowledges.ChatIsDisabled);

                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                // Paging (From, Count), the archive flag and the search text are passed through
                // unchanged, and IsActive defaults to false. The client's DNHash and the
                // cancellation token also go to the search, which builds the reply.
                return ChatManager.SearchMyConversations(client.UserID, msg.From, msg.Count, msg.IsArchived, msg.SearchString, msg.IsActive ?? false, client.DNHash, args.CancellationToken);
            }

            /// <summary>
            /// A ResponseMyChatParties arriving from a client is forwarded to the publisher through
            /// BridgeManager only for a bridge session. Any other session type, including a missing
            /// session, gets BridgeNotFound.
            /// </summary>
            public async Task<IExtensible> processResponseMyChatPartiesCallback(ResponseMyChatParties msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response))
                    return response;

                if (client.Session?.ClientType == ClientTypes.Bridge)
                {
                    return await BridgeManager.RequestToPublisher(client, msg);
                }
                else
                {
                    return Acknowledges.BridgeNotFound(client.UserID);
                }
            }

            /// <summary>
            /// Deletion hands the whole request and the client to ChatManager, which builds the
            /// reply; only the chat switch and validation are checked here.
            /// </summary>
            public Task<IExtensible> processRequestDeleteChatCallback(RequestDeleteChat msg, CallbackArgs args)
            {
                if (!ChatAllowed)
                    return Task.FromResult((IExtensible)Acknowledges.ChatIsDisabled);

                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                return ChatManager.DeleteParties(client, msg, args.CancellationToken);
            }

            public Task<IExtensible> processRequestGetMyRightsCallback(RequestGetMyRights msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                // Runs against the caller's extension, and the lambda's result becomes the
                // response. A null coming back is turned into OperationFailed below.
                response = ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, (Extension? ext) =>
                {
                    try
                    {
                        if (ext == null)
                            return Acknowledges.ExtensionNotFound(client.UserID);

                        // In single-group mode the right is never granted. Otherwise a single
                        // group membership whose cumulative rights have allowToManageCompanyBook
                        // equal to true is enough.
                        bool canModifyCompanyBook = !IsSingleGroupMode && ext.GroupMembership.Any(x => x.CumulativeRights.allowToManageCompanyBook == true);

                        return new ResponseGetMyRights
                        {
                            CanModifyCompanyBook = canModifyCompanyBook
                        };

                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "processRequestGetMyRightsCallback");
                        return Acknowledges.ExceptionOccured(e, "processRequestGetMyRightsCallback");
                    }
                });
                response ??= Acknowledges.OperationFailed();
                return Task.FromResult(response);
            }

            /// <summary>
            /// Reads the caller's voicemail greeting file names, one for each profile.
            /// </summary>
            public Task<IExtensible> processRequestGetGreetingsCallback(RequestGetGreetings msg, IPhoneSystem phoneSystem, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                response = ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, (Extension? ext) =>
                    {
                        try
                        {
                            if (ext == null)
                                return Acknowledges.ExtensionNotFound(client.UserID);

                            var ext_greet = new ExtensionGreetings(phoneSystem, ext);
                            // Profile types do not match the response fields by name: OutOfOffice
                            // reads the DND greeting, Custom1 reads Available2 and Custom2 reads
                            // OutOfOffice2. processRequestSetGreetingsCallback uses the same
                            // mapping, so the two must stay in step.
                            var df = new ResponseGreetings
                            {
                                Default = ext_greet.GetGreeting(ProfileType.Default).FileName,
                                Available= ext_greet.GetGreeting(ProfileType.Available).FileName,
                                Away= ext_greet.GetGreeting(ProfileType.Away).FileName,
                                OutOfOffice= ext_greet.GetGreeting(ProfileType.DND).FileName,
                                Custom1= ext_greet.GetGreeting(ProfileType.Available2).FileName,
                                Custom2= ext_greet.GetGreeting(ProfileType.OutOfOffice2).FileName,
                            };

                            // A greeting with no file yields null, which is replaced by an empty
                            // string so the client always receives all six fields; an empty string
                            // therefore means no greeting is set.
                            df.Default ??= string.Empty;
                            df.Available ??= string.Empty;
                            df.Away  ??= string.Empty;
                            df.OutOfOffice ??= string.Empty;
                            df.Custom1 ??= string.Empty;
                            df.Custom2 ??= string.Empty;
                        
                            return df;

                        }
                        catch (Exception e)
                        {
                            Log.LogException(e, "processRequestGetGreetingsCallback");
                            return Acknowledges.ExceptionOccured(e, "processRequestGetGreetingsCallback");
                        }

                    }
                );

                response ??= Acknowledges.OperationFailed();

                return Task.FromResult(response);
            }

            /// <summary>
            /// Updates greeting file names field by field. A null field leaves that greeting
            /// untouched, an empty string clears it to null, and any other value becomes the new
            /// file name. For example, Away = "" clears Away while Custom1 = null keeps Custom1.
            /// </summary>
            public Task<IExtensible> processRequestSetGreetingsCallback(RequestSetGreetings msg, IPhoneSystem phoneSystem, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                if (client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                response = ObjectModel.InvokeOnDNType(client.UserID, (Extension? ext) =>
                    {
                        try
                        {
                            if (ext == null)
                                return Acknowledges.ExtensionNotFound(client.UserID);

                            var extGreet = new ExtensionGreetings(phoneSystem, ext);

                            if (msg.Default != null)
                                extGreet.GetGreeting(ProfileType.Default).FileName = msg.Default.Length == 0 ? null : msg.Default;

                            if (msg.Available != null)
                                extGreet.GetGreeting(ProfileType.Available).FileName = msg.Available.Length == 0 ? null : msg.Available;

                            if (msg.Away != null)
                                extGreet.GetGreeting(ProfileType.Away).FileName = msg.Away.Length == 0 ? null : msg.Away;

                            if (msg.OutOfOffice != null)
                                extGreet.GetGreeting(ProfileType.DND).FileName = msg.OutOfOffice.Length == 0 ? null : msg.OutOfOffice;

                            if (msg.Custom1 != null)
                                extGreet.GetGreeting(ProfileType.Available2).FileName = msg.Custom1.Length == 0 ? null : msg.Custom1;

                            if (msg.Custom2 != null)
                                extGreet.GetGreeting(ProfileType.OutOfOffice2).FileName = msg.Custom2.Length == 0 ? null : msg.Custom2;


                            // This default reply is used when IsChanged stays false, in which case
                            // nothing is saved.
                            var res = Acknowledges.Success("No changes were detected");

                            // Save runs only when ExtensionGreetings reports a change. A failing
                            // save is turned into an ExceptionOccured reply here, so it does not
                            // reach the outer catch or its log call.
                            if (extGreet.IsChanged)
                            {
                                try
                                {
                                    extGreet.Save();

                                    res.Message = "Successfully saved";
                                }
                                catch (Exception e)
                                {
                                    res = Acknowledges.ExceptionOccured(e, "processRequestSetGreetingsCallback");
                                }
                            }

                            return res;
                        }
                        catch (Exception e)
                        {
                            Log.LogException(e, "processRequestSetGreetingsCallback");
                            return Acknowledges.ExceptionOccured(e, "processRequestSetGreetingsCallback");
                        }

                    }
                );

                response ??= Acknowledges.OperationFailed();

                return Task.FromResult(response);
            }

            /// <summary>
            /// Plays a stored greeting on the user's phone. Path.GetFileName keeps only the last
            /// segment of the requested name, so a request for sub/hello.wav looks for hello.wav
            /// directly in the user's greetings folder.
            /// </summary>
            public async Task<IExtensible> processRequestPlayVMGreetingOnPhoneCallback(RequestPlayVMGreetingOnPhone msg, CallbackArgs args)
            {
                IClient? client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return response;

                if (client is null)
                    return Acknowledges.ExtensionNotFound("");

                response = await ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, async (Extension? ext) =>
                {
                    try
                    {
                        // A null folder from GetUsersFolder is answered with NoPermission.
                        string? path = GetUsersFolder(UsersFolder.GreetingsFolder, client.UserID);
                        if (path == null)
                        {
                            return Acknowledges.NoPermission();
                        }
                        var filePath = Path.Combine(path, Path.GetFileName(msg.FileName));
                        // Only an existing file is played; otherwise FileNotFound is returned
                        // without calling ProcessRequestPlayFileOnPhone.
                        if (File.Exists(filePath))
                        {
                            return await ProcessRequestPlayFileOnPhone(filePath, client);
                        }
                        else
                        {
                            return Acknowledges.FileNotFound;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "processRequestPlayVMGreetingOnPhoneCallback");
                        return Acknowledges.ExceptionOccured(e, "processRequestPlayVMGreetingOnPhoneCallback");
                    }
                });
                // A null from the invocation is reported as ExtensionNotFound for the UserID, or
                // for an empty id when UserID is null.
                response ??= Acknowledges.ExtensionNotFound(client.UserID ?? "");
                return response;
            }
            
            /// <summary>
            /// Records a new greeting from the user's phone into the greetings folder, under the
            /// requested name cut down to its last path segment.
            /// </summary>
            public async Task<IExtensible> processRequestRecordVMGreetingFromPhoneCallback(RequestRecordVMGreetingFromPhone msg, CallbackArgs args)
            {
                IClient? client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return response;

                if (client == null)
                    return Acknowledges.ExtensionNotFound("");

                response = await ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, async (Extension? ext) =>
                {
                    try
                    {
                        string? path = GetUsersFolder(UsersFolder.GreetingsFolder, client.UserID);
                        if (path == null)
                        {
                            return Acknowledges.NoPermission();
                        }

                        var filePath = Path.Combine(path, Path.GetFileName(msg.FileName));
                        // The file always ends in .wav, compared without regard to case. For
                        // example, hello becomes hello.wav, hello.WAV is kept as is, and hello.mp3
                        // becomes hello.mp3.wav.
                        if (!string.Equals(Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase))
                            filePath += ".wav";

                        return await ProcessRequestRecordFromPhone(filePath, client);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "processRequestRecordVMGreetingFromPhoneCallback");
                        return Acknowledges.ExceptionOccured(e, "processRequestRecordVMGreetingFromPhoneCallback");
                    }
                });
                response ??= Acknowledges.ExtensionNotFound($"{client?.UserID ?? ("null")}");
                return response;
            }

            /// <summary>
            /// Deletes call-history records for the caller. The whole request, with its selection,
            /// goes to DBUtils.DeleteCallHistory together with UserID, and success is reported only
            /// after that call finishes without throwing.
            /// </summary>
            public async Task<IExtensible> processRequestDeleteCallHistoryCallback(RequestDeleteCallHistory msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return response;

                if (client.UserID == null)
                    return Acknowledges.OperationFailed();

                try
                {
                    await DBUtils.DeleteCallHistory(client.UserID, msg, args.CancellationToken);
                    return Acknowledges.Success("Records were deleted successfully");
                }
                catch (Exception e)
                {
                    Log.LogException(e, "processRequestDeleteCallHistoryCallback");
                    return Acknowledges.ExceptionOccured(e, "processRequestDeleteCallHistoryCallback");
                }
            }

            /// <summary>
            /// Validation still runs, so an invalid request gets its validation error, while a
            /// valid one always gets RequestIsNotSupported.
            /// </summary>
            public Task<IExtensible> processRequestUpdateWebRtcInboundRulesCallback(RequestUpdateWebRtcInboundRules msg, CallbackArgs args)
            {
                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                return Task.FromResult((IExtensible) Acknowledges.RequestIsNotSupported(nameof(RequestUpdateWebRtcInboundRules)));
            }

            /// <summary>
            /// After validation, auto-answer is handled entirely by ProcessRequesAutoAnswer, which
            /// also builds the reply.
            /// </summary>
            public Task<IExtensible> processRequestAutoAnswerConnectionCallback(RequestAutoAnswerConnection msg, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return Task.FromResult(response);

                return ProcessRequesAutoAnswer(msg, client);
            }

            /// <summary>
            /// Replaces the caller's shared BLF keys with XML supplied by the client. The XML is
            /// size-checked, parsed, converted and validated before anything is stored, and only
            /// then is the SHARED_BLFS property written and saved.
            /// </summary>
            public Task<IExtensible> processRequestSetSharedBlfsCallback(RequestSetSharedBlfs message, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var response)) return Task.FromResult(response);

                if (client.UserID == null)
                    return Task.FromResult((IExtensible) Acknowledges.OperationFailed());

                // A missing SharedBlfs is treated as an empty string.
                string blfs = message.SharedBlfs ?? "";
                try
                {
                    // The 20480-character cap is enforced before parsing, so oversized input is
                    // rejected without building a document.
                    if (blfs.Length > 20480)
                        return Task.FromResult((IExtensible)Acknowledges.InvalidValueCustom("SharedBlfs", $"Blfs too long. Must not exceed {20480} characters."));

                    var xml =  SafeXDocument.Parse(blfs);
                    Dictionary<string,BLF> blfDictionary = new Dictionary<string, BLF>();
                    // The parsed XML is converted into a string-keyed dictionary of BLF entries so
                    // that ValidateBlfs can check them. A failed check returns its errorMessage as
                    // an InvalidValueCustom reply for SharedBlfs.
                    LocalPhoneDevice.XmlToBlfs(xml,blfDictionary);
                    string errorMessage;
                    bool isValid = LocalPhoneDevice.ValidateBlfs(blfDictionary, out errorMessage);
                    
                    if(!isValid)
                        return Task.FromResult((IExtensible) Acknowledges.InvalidValueCustom("SharedBlfs",errorMessage));

                    // The stored value is the parsed document written back out without formatting,
                    // not the raw client text, so differences in whitespace and layout do not
                    // reach the stored property.
                    blfs = xml.ToString(SaveOptions.DisableFormatting);
                }
                catch
                {
                    // Any exception from size check through validation is answered with a plain
                    // OperationFailed that carries no details.
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());
                }

                // The property is written and saved inside InvokeOnDNType; when the extension is
                // not found, nothing is written.
                ObjectModel.InvokeOnDNType(client.UserID, (Extension? ext) =>
                {
                    if (ext == null)
                        return;
                    ext.SetProperty("SHARED_BLFS", blfs);
                    ext.Save();
                });

                return Task.FromResult((IExtensible)Acknowledges.Success("new BLFs were set."));
            }

            /// <summary>
            /// Changes the web-client password. The AllowChangePasswords switch is checked first.
            /// Then, on the caller's extension, the old password must validate against
            /// PhoneSystem.Root and the new one must pass PasswordGenerator.IsPasswordValid before
            /// anything changes.
            /// </summary>
            public async Task<IExtensible> processRequestChangeWebClientPasswordCallback(RequestChangeWebClientPassword msg, IChangePasswordService changePasswordService, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, msg, out var response)) return response;

                if (!AllowChangePasswords)
                {
                    return Acknowledges.NoPermission();
                }

                response = await ObjectModel.InvokeOnDNType(client.UserID, async (Extension? ext) =>
                {
                    try
                    {
                        if (!ExtensionUtils.Passwords.PasswordExtensions.ValidateUserPassword(ext, PhoneSystem.Root, msg.OldPassword))
                        {
                            return Acknowledges.InvalidValue("OldPassword", "Old password is wrong");
                        }

                        // The rule itself lives in IsPasswordValid, so keep this error text in
                        // line with it if that rule changes.
                        if (!PasswordGenerator.IsPasswordValid(msg.NewPassword))
                        {
                            return Acknowledges.InvalidValue("NewPassword", "New password must contain at least 1 digit, 1 upper and 1 lower case letters and be in range 10..50 chars");
                        }


                        // SetPassword gets the client's host address, or an empty string when
                        // there is no session. ext.Save runs afterwards to persist the extension,
                        // and success is reported only after both complete.
                        await changePasswordService.SetPassword(ext, msg.NewPassword, client.Session?.UserHostAddress ?? String.Empty, args.CancellationToken);
                        ext.Save();
                        return Acknowledges.Success("New password is successfully set");
                    }

                    catch (Exception e)
                    {
                        Log.LogException(e, "processRequestChangeWebClientPasswordCallback");
                        return Acknowledges.ExceptionOccured(e, "processRequestChangeWebClientPasswordCallback");
                    }

                });

                // A null result from the invocation is reported as ExtensionNotFound, with the
                // text null when UserID itself is null.
                response ??= Acknowledges.ExtensionNotFound(client.UserID ?? "null");

                return response;
            }

            /// <summary>
            /// Counts unread chat messages for the caller. Like the other chat handlers, it answers
            /// ChatIsDisabled before validating.
            /// </summary>
            public Task<IExtensible> processRequestUnreadMessagesCountCallback(RequestUnreadMessagesCount message, CallbackArgs args)
            {
                if (!ChatAllowed)
                    return Task.FromResult((IExtensible)Acknowledges.ChatIsDisabled);

                if (!IsRequestValid(args, message, out var response)) return Task.FromResult(response);

                if (args.Client.UserID == null)
                    return Task.FromResult((IExtensible)Acknowledges.OperationFailed());

                return ChatManager.GetUnreadMessagesCount(args.Client.UserID, args.CancellationToken);
            }

            /// <summary>
            /// Favorites changes are applied to the caller's extension by
            /// FavoritesUtils.UpdateFavoritesFromMessage, which also forms the reply; a null reply
            /// becomes OperationFailed.
            /// </summary>
            public Task<IExtensible> processRequestUpdateFavoritesCallback(RequestUpdateFavorites message, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var response)) return Task.FromResult(response);

                response = ObjectModel.InvokeOnDNType(client.UserID, (Extension? ext) =>
                {
                    return new UpdateFavoritesScope { client = client, message = message }.UpdateFavorites(ext);
                });

                response ??= Acknowledges.OperationFailed();

                return Task.FromResult(response);
            }

            /// <summary>
            /// Once the request validates, cleaning an extension is delegated to
            /// CleanExtensionCallback together with the requesting client.
            /// </summary>
            public Task<IExtensible> processRequestCleanExtensionCallback(RequestCleanExtension message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var response)) return Task.FromResult(response);

                return CleanExtensionCallback(message, args.Client);
            }

            /// <summary>
            /// Assigning an extension follows the same pattern and is delegated to
            /// AssignExtensionCallback.
            /// </summary>
            public Task<IExtensible> processRequestAssignExtensionCallback(RequestAssignExtension message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var response)) return Task.FromResult(response);

                return AssignExtensionCallback(message, args.Client);
            }
        }
    }
}
