/*
 * Answers client requests for chat history, system settings and missed-call resets, and pushes
 * delivery and read status back to message senders. Each handler first looks at `client.UserID`
 * and `client.Session.ClientType`. It then hands the work to `ChatManager`, `BridgeManager`,
 * `phonesystem` or `InjectionVariables.HotelService`, and turns any failure into an `Acknowledges`
 * response instead of letting it propagate. Every hotel-room operation on another extension
 * (clean, assign, set or delete a wake-up call) first passes through `CheckAssignOps`, then
 * `CheckRequirements`, then `CanExtensionPerformOperationsOn`. `NotifySenders` batches delivery
 * records and hands each batch to `NotifySenderAboutDelivery`, which routes it to local clients, a
 * bridge, or `_gatewayService`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.ExtensionUtils;
using _BRIVOLIA.UserData;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using ProtoBuf;
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

internal static partial class ClientManager
{
    private static async Task<IExtensible> ProcessGetMyChat(RequestGetMyMessages request, IClient client, CancellationToken token)
    {
        // Every branch below needs the caller's user id to find messages, so a request without one
        // fails at once.
        if (client.UserID == null)
        {
            return Acknowledges.OperationFailed();
        }

        try
        {
            List<ChatMessage>? messages = null;

            // A null session matches no case and falls through to the `NoPermission` result after
            // the switch.
            switch (client.Session?.ClientType)
            {
                // The `when` guard matches only if the user id resolves to an `Extension` object.
                // This guarded case must stay above the plain `Extension` case, which catches the
                // unresolved ones and reports `ExtensionNotFound`.
                case ClientTypes.Extension when ObjectModel.InvokeOnDNType(client.UserID, (Extension ext) => ext != null):
                    // A missing bridge number becomes an empty string, so `ChatManager` always
                    // receives a non-null bridge id for local extensions.
                    string fromBridgeId = request.FromBridgeNumber ?? "";
                    try
                    {
                        // `OnlyNew` missing from the request is treated as false here and in the
                        // call below.
                        Log.LogTrace("GetMyMessages({UserId},{From},{BridgeId},{Value},{StartsAt})", client.UserID, request.FromNumber, fromBridgeId, request.OnlyNew, request.StartingFrom);
                        messages = await ChatManager.GetMyMessages(client.UserID, request.FromNumber, fromBridgeId, request.OnlyNew.GetValueOrDefault(),
                            request.StartingFrom, token);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "ProcessGetMyChat");
                        // Failures in this branch return exception details, while failures
                        // elsewhere reach the outer catch and return `ServerIsBusy`.
                        return Acknowledges.ExceptionOccured(e, "ProcessGetMyChat");
                    }

                    ResponseMyMessages response = new();
                    response.Messages.AddRange(messages);
                    return response;

                case ClientTypes.Extension:
                    return Acknowledges.ExtensionNotFound(client.UserID);

                case ClientTypes.Bridge:
                    Log.LogTrace("request is forwarded to bridge {UserId}", client.UserID);
                    // The request is forwarded only if the bridge has a registered publisher;
                    // otherwise `break` leads to `NoPermission`.
                    if (BridgeManager.HasPublisher(client.UserID))
                        return (await BridgeManager.RequestToPublisher(client, request))!;
                    break;
                case ClientTypes.Anonymous:
                    // Anonymous web clients read messages under their user id with an `@webrtc`
                    // suffix, against the host stored in the session under this key, and with no
                    // bridge id.
                    var hostId = client.Session["WRTC_DEFAULT_DESTINATION"] as string;
                    messages = await ChatManager.GetMyMessages($"{client.UserID}@webrtc", hostId, null, request.OnlyNew.GetValueOrDefault(),
                        request.StartingFrom, token);
                    ResponseMyMessages anonymosResponse = new();
                    anonymosResponse.Messages.AddRange(messages);
                    return anonymosResponse;
            }

            return Acknowledges.NoPermission();
        }
        catch (Exception e)
        {
            Log.LogException(e, "ProcessGetMyChat");
            // Anonymous clients get a generic failure instead of `ServerIsBusy`.
            if (client.Session?.ClientType == ClientTypes.Anonymous)
                return Acknowledges.OperationFailed();
            return Acknowledges.ServerIsBusy;
        }
    }

    /// <summary>
    /// For each sender, groups that sender's delivery records into one notification per consecutive
    /// run of the same recipient. Example: records for recipients 7, 7, 9 give one notification for
    /// 7 with two message ids and one for 9 with one message id. Records ordered 7, 9, 7 give three
    /// notifications, because only adjacent records are merged.
    /// </summary>
    internal static async Task NotifySenders(Dictionary<string, DeliveryInfo>? senders,
        ChatDeliveryStatus? delivery, bool? isRead, int idcnv, string cnvGid)
    {
        // A null dictionary means there is nothing to report.
        if (senders is null)
            return;
        foreach (var pair in senders)
        {
            // One notification object is reused for the whole sender: after each send its message
            // ids are cleared and the recipient is replaced.
            var notif = new NotificationChatMessageStatus
            {
                RecipientStatus = new ChatRecipientRef
                {
                    Delivery = delivery,
                    IsRead = isRead,
                    IsSender = false,
                },
                IdConversation = idcnv,
                CnvGid = cnvGid,
                SenderGid = pair.Key,
            };
            foreach (DeliveryRecord delrec in pair.Value.Records)
            {
                // The first record only sets the recipient; nothing is sent yet.
                if (notif.RecipientStatus.IdRecipient is null)
                {
                    notif.RecipientStatus.IdRecipient = delrec.ParticipantId;
                    notif.RecipientStatus.MemberGid = delrec.ParticipantGid;
                }
                else if (notif.RecipientStatus.IdRecipient.Value != delrec.ParticipantId)
                {
                    await NotifySenderAboutDelivery(pair.Key, pair.Value.SenderNumber, pair.Value.SenderBridge, notif);
                    notif.IdMessage.Clear();
                    notif.MsgGid.Clear();
                    notif.RecipientStatus.IdRecipient = delrec.ParticipantId;
                    notif.RecipientStatus.MemberGid = delrec.ParticipantGid;
                }
                notif.IdMessage.Add(delrec.MessageId);
                notif.MsgGid.Add(delrec.MessageGid);
            }
            // Sends the last run. A sender with no records leaves `IdRecipient` null, so nothing
            // is sent for it.
            if (notif.RecipientStatus.IdRecipient.HasValue)
            {
                await NotifySenderAboutDelivery(pair.Key, pair.Value.SenderNumber, pair.Value.SenderBridge, notif);
            }
        }
    }
    internal static async ValueTask NotifySenderAboutDelivery(string senderGid, string senderNum, string senderPbx, NotificationChatMessageStatus notif)
    {
        Log.LogTrace("NotifySenderAboutDelivery sender={SenderNum}@{SenderPbx}", senderNum, senderPbx);
        // `SenderGid` is filled only when the caller left it empty.
        if (string.IsNullOrEmpty(notif.SenderGid))
            notif.SenderGid = senderGid;
        // Serialized once, so the same bytes go to every logged-in client of the sender.
        byte[] serialized = serializer.Serialize(notif);

        // An empty bridge means the sender is local. All of the sender's logged-in clients are
        // notified, and nothing happens if none are logged in.
        if (string.IsNullOrEmpty(senderPbx))
        {
            IClient[] senderClients = FindLoggedInClient(senderNum);
            if (senderClients.Length > 0)
                senderClients.NotifyClientsAsync(notif, serialized);
        }
        else if (senderPbx != "webrtc")
        {
            // A sender on another bridge gets the notification through that bridge. A missing or
            // unsuccessful acknowledgement falls back to `_gatewayService`. A bridge value of
            // `webrtc` sends nothing here.
            ResponseAcknowledge? ack = await BridgeManager.ForwardToBridges(senderPbx, notif) as ResponseAcknowledge;
            if (ack == null || !ack.Success.GetValueOrDefault())
                NotifyClient(_gatewayService!, notif, serialized);
        }
    }
    private static IExtensible ProcessGetSystemParametersCallback(IClient client)
    {
        try
        {

            // Anonymous clients receive only the chat settings and the codec list.
            if (client.Session?.ClientType == ClientTypes.Anonymous)
            {
                var response = new ResponseSystemParameters
                {
                    ChatIsEnabled = ChatAllowed,
                    MaxChatAttachmentFileSize = ChatFilesManager.MaxChatFileSize
                };
                response.WebRtcCodecs.AddRange(WebRtcCodecs.GetWebRtcCodecs(phonesystem));
                return response;
            }

            if (client.Session?.ClientType == ClientTypes.Extension)
            {
                // Building a `Uri` from the downloads URL throws if the value is not a valid
                // absolute URI. The catch below then turns that into an `ExceptionOccured`
                // response, so no parameters are returned.
                _ = new Uri(ExtensionUtils.PhonesystemExtensions.DownloadsUrl(phonesystem));
                ResponseSystemParameters response = new()
                {
                    VmailDialCode = phonesystem.GetParameterValue(ParameterDefinitions.DialCodeVMail.Name),
                    IntercomDialCode = phonesystem.GetParameterValue(ParameterDefinitions.DialCodeIntercom.Name),
                    PickupDialCode = phonesystem.GetParameterValue(ParameterDefinitions.DialCodePickup.Name),
                    Custom1Name = phonesystem.GetParameterValue("CUSTOM1NAME"),
                    Custom2Name = phonesystem.GetParameterValue("CUSTOM2NAME"),
                    PbxExternalHost = PhoneSystem.Root.GetPbxExternalHost(),
                    PbxInternalHost = PhoneSystem.Root.GetParameterValue("WEB_ROOT_LOCAL_SEC").Replace("https://", "").TrimEnd('/'),
                    WebMeetingParameters = phonesystem.GetParameterValue("WEBMEETING_PARAMETERS"),
                    WebMeetingBestMCU = phonesystem.GetParameterValue("WEBMEETING_BEST_MCU"),
                    DialCodeProfile = phonesystem.GetParameterValue(ParameterDefinitions.DialCodeProfileStatus.Name),
                    LoggedInQueue = phonesystem.GetParameterValue("LOGGEDINQUEUE"),
                    LoggedOutQueue = phonesystem.GetParameterValue("LOGGEDOUTQUEUE"),
                    IsLastFirst = phonesystem.GetParameterValue("PHONEBOOK_LAST_FIRST") == "1",
                    CstaUserAgents = phonesystem.GetParameterValue("CSTA_USER_AGENTS"),
                    HotelIvr = phonesystem.GetParameterValue("HOTELIVR"),
                    ConfCallParticipants = phonesystem.GetParameterValue("CONFERENCING_CALL_INTERNAL_PARTICIPANTS") == "1",
                    ChatIsEnabled = ChatAllowed,
                    MaxChatAttachmentFileSize = ChatFilesManager.MaxChatFileSize,
                    DefaultMaxImageSizeForProviders = ChatFilesManager.DefaultMaxImageSizeForProviders,
                    HideCrmContacts = HideCrmContacts,
                    CurrentInOutOfficeMode = OverrideOfficeTime,
                    VapidPublicKey = VapidPublicKey,
                    SystemLanguage = SystemLanguage,
                    MultiCompanyMode = IsSingleGroupMode,
                    PhonebookMinMatch = PhonebookMinMatch,
                    AllowWebrtcEndpoint = AllowWebrtcEndpoint,
                    AllowChangePasswords = AllowChangePasswords,
                    CrmConfigured = CrmConfigured,
                    CrmAddContactAllowed = CrmAddContactAllowed,
                    HasSystemOwner = HasSystemOwner,
                    LicenseProduct = License.Product,
                    LicenseExpiredAt = License.ExpiryDate.HasValue ? (MyPhone.Notifications.DateTime)License.ExpiryDate.Value.UtcDateTime : null,
                    PrependNameToCID = phonesystem.GetParameterValue("PREPENDNAMETOCID") == "1",
                    HideInteractionHistory = phonesystem.GetParameterValue("HIDE_INTERACTION_HISTORY") == "1",
                    AvatarStyle = AvatarStyle
                };
                // Branding fields are set only when the license allows branding; otherwise the
                // client receives them unset.
                if (License.BrandingAllowed)
                {
                    response.BrandLogoImage = BrandingUtils.GetBrandImageUrl(BrandLogoImage);
                    response.BrandMainImage = BrandingUtils.GetBrandImageUrl(BrandMainImage);
                    response.BrandUrl = BrandUrl;
                }
                response.WebRtcCodecs.AddRange(WebRtcCodecs.GetWebRtcCodecs(phonesystem));

                // The web meeting URI always uses the external host. The internal host is cleared
                // when it equals the external one, so clients receive it only when it differs.
                response.WebMeetingURI = response.PbxExternalHost;
                if (response.PbxExternalHost == response.PbxInternalHost)
                    response.PbxInternalHost = null;

                return response;
            }

            // Client types other than anonymous and extension are refused.
            return Acknowledges.NoPermission();
        }
        catch (Exception e)
        {
            Log.LogException(e, "ProcessGetSystemParametersCallback");
            // Anonymous clients get no exception details.
            if (client.Session?.ClientType == ClientTypes.Anonymous)
                return Acknowledges.OperationFailed();
            return Acknowledges.ExceptionOccured(e, "ProcessGetSystemParametersCallback");
        }
    }

    private static ResponseAcknowledge ProcessResetMyMissedCalls(RequestResetMyMissedCalls request, IClient client)
    {
        try
        {
            using Statistics missedCallsStats = phonesystem.CreateStatistics("S_MISSEDCALLSSTAT", $"MISSEDCALLS_{client.UserID}");
            // The counter lives in a statistics record keyed by the caller's user id, and `using`
            // disposes that record when the method returns.
            string missedCallsCount = missedCallsStats["MISSEDCALLSCOUNT"];
            // Writes only when a nonzero count is stored. An empty or "0" value skips the update
            // and still reports success.
            if (!string.IsNullOrEmpty(missedCallsCount) && !missedCallsCount.Equals("0"))
            {
                missedCallsStats["MISSEDCALLSCOUNT"] = "0";
                missedCallsStats.update();
            }
            return Acknowledges.Success();
        }
        catch (Exception e)
        {
            Log.LogException(e, "ProcessResetMyMissedCalls");
            return Acknowledges.ExceptionOccured(e, "ProcessResetMyMissedCalls");
        }
    }

    internal static bool CanExtensionPerformOperationsOn(Extension ext, string targetExt, Func<CommonRightsCache.RightsDescriptor, bool> rightToCheck)
    {

        // The actor's rank is the highest role index across all its group memberships. An actor
        // with no memberships makes `Max` throw, which surfaces to the caller as an exception.
        int actorHighestRole = (from existingRole in ext.GroupMembership
                                select ExtensionUtils.GroupHelper.RoleIndex(existingRole.CumulativeRights.rolename)).Max();

        // Collects the hash codes of groups where the actor's cumulative rights pass
        // `rightToCheck`. Groups are therefore matched by hash code, not by reference.
        HashSet<int> hasRights = [.. from targetGroup in ext.GroupMembership
                                   where rightToCheck(targetGroup.CumulativeRights)
                                   select targetGroup.Group.GetHashCode()];

        // Three rules apply in order. First, the actor's highest role must be at least the
        // target's, so actor 3 against target 5 is refused. Second, above `ReceptionistIndex`, the
        // actor's row in `RoleMatrix` must list the target's role. Third, the target must belong
        // to at least one group where the actor holds the right.
        return ObjectModel.InvokeOnDNType(targetExt, (Extension target) =>
         {
             // A target number that does not resolve to an `Extension` is refused.
             if (target == null)
                 return false;

             int targetHighestRole = (from existingRole in target.GroupMembership
                                      select ExtensionUtils.GroupHelper.RoleIndex(existingRole.CumulativeRights.rolename)).Max();

             if (actorHighestRole < targetHighestRole)
                 return false;

             if (actorHighestRole > ReceptionistIndex)
             {
                 if (!ExtensionUtils.GroupHelper.RoleMatrix[actorHighestRole].Contains(targetHighestRole))
                     return false;
             }

             return target.GroupMembership.Any(x => hasRights.Contains(x.Group.GetHashCode()));
         });
    }

    internal static bool CheckAssignOps(string actor, string target, out ResponseAcknowledge ack)
    {
        // Checks the assign/clear right, with a missing value counted as not granted. The full
        // acknowledgement is passed back through `ack` so callers can return it as is.
        ack = CheckRequirements(actor, target, (x) => x.assignClearOperations.GetValueOrDefault());
        return ack.Success.GetValueOrDefault();
    }
    internal static ResponseAcknowledge CheckRequirements(string actor, string target, Func<CommonRightsCache.RightsDescriptor, bool> rightToCheck)
    {
        // A null actor is refused without any lookup. An actor that no longer resolves gives
        // `ExtensionNotFound`, and an empty or unreachable target gives `NoPermission`.
        return actor == null ? Acknowledges.NoPermission() : ObjectModel.InvokeOnDNType(actor, (Extension ext) =>
        {
            if (ext == null)
            {
                Log.LogError("Extension {Value} is not found (deleted?)", actor);
                return Acknowledges.ExtensionNotFound(actor);
            }

            if (string.IsNullOrEmpty(target) || !CanExtensionPerformOperationsOn(ext, target, rightToCheck))
            {
                Log.LogError("Extension {Value} is not found or you don't have rights", target);
                return Acknowledges.NoPermission();
            }

            return Acknowledges.Success();
        });
    }

    internal static Task<IExtensible?>? CleanExtensionCallback(RequestCleanExtension message, IClient client)
    {
        if (client.UserID == null) return Task.FromResult((IExtensible?)Acknowledges.NoPermission());

        // Cleaning one's own extension is refused before any rights check is made.
        if (client.UserID == message.TargetExtension)
            return Task.FromResult((IExtensible?)Acknowledges.CannotCleanOwnExtension);

        if (!CheckAssignOps(client.UserID, message.TargetExtension, out var canAssignAck))
            return Task.FromResult((IExtensible?)canAssignAck);

        // The lambda returns a `Task<IExtensible?>`, so `Task.Run` yields a nested task and
        // `Unwrap` flattens it into the single task the caller awaits.
        return Task.Run(async () =>
        {
            try
            {
                // With no hotel service registered, nothing is cleared but success is still
                // returned.
                if (InjectionVariables.HotelService != null)
                    await InjectionVariables.HotelService.ClearAsync(message.TargetExtension, client.UserID, client.Session?.UserHostAddress ?? "unknown");

                return Task.FromResult((IExtensible?)Acknowledges.Success());
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "CleanExtensionCallback got exception");
                return Task.FromResult((IExtensible?)Acknowledges.ExceptionOccured(ex, "CleanExtensionCallback"));
            }
        }).Unwrap();
    }

    internal static Task<IExtensible?>? AssignExtensionCallback(RequestAssignExtension message, IClient client)
    {
        // A null user id is refused inside `CheckRequirements`. Unlike cleaning, there is no check
        // against assigning one's own extension.
        if (!CheckAssignOps(client.UserID, message.TargetExtension, out var canAssignAck))
            return Task.FromResult((IExtensible?)canAssignAck);

        return Task.Run(async () =>
        {
            try
            {
                // The request's name, email and mobile fields are copied into `AssignInfo`, with a
                // missing user id or host address replaced by an empty string.
                if (InjectionVariables.HotelService != null)
                    await InjectionVariables.HotelService.AssignAsync(
                        message.TargetExtension,
                        new AssignInfo { FirstName = message.FirstName, LastName = message.LastName, Email = message.Email, MobileNumber = message.Mobile },
                        nameOnly: false, client.UserID ?? string.Empty, client.Session?.UserHostAddress ?? string.Empty);

                return Task.FromResult((IExtensible?)Acknowledges.Success());
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "AssignExtensionCallback got exception");
                return Task.FromResult((IExtensible?)Acknowledges.ExceptionOccured(ex, "AssignExtensionCallback"));
            }
        }).Unwrap();
    }

#if !MYPHONESERVER // second copy: RequestGetWakeupCalls is answered by ProcessGetWakeupCalls in ClientManager.Notify.cs (the form processRequestGetWakeupCallsCallback calls)
    internal static IExtensible? GetWakeupCallsCallback(RequestGetWakeupCalls message, IClient client)
    {
        // Reads the caller's own wake-up calls with no rights check.
        if (client.UserID == null) return Acknowledges.NoPermission();

        try
        {
            IExtensible? result = ObjectModel.InvokeOnDNType<IExtensible?, Extension>(client.UserID, (Extension ext) =>
            {
                // Returns null when the caller does not resolve to an `Extension`, which becomes
                // `OperationFailed` below.
                return ext == null ? null : new ResponseGetWakeupCalls()
                {
                    WakeupCallsInfo = HotelServiceConstants.GetOwnerWakeupCallsInfo(ext)
                };
            });
            return result ?? Acknowledges.OperationFailed();
        }
        catch (Exception e)
        {
            Log.LogError(e, "GetWakeupCallsCallback got exception");
            return Acknowledges.ExceptionOccured(e, "GetWakeupCallsCallback");
        }
    }
#endif

    internal static IExtensible? SetWakeupCallCallback(RequestSetWakeupCall message, IClient client)
    {
        try
        {
            if (!CheckAssignOps(client.UserID, message.TargetExtension, out ResponseAcknowledge ack))
                return ack;

            // With no hotel service registered, the call counts as false and that result is
            // reported.
            return Acknowledges.SetWakeupCallResult(InjectionVariables.HotelService?.SetWakeupCall(message.TargetExtension, message.When, false) ?? false);

        }
        catch (Exception ex)
        {
            Log.LogError(ex, "SetWakeupCallCallback got exception");
            return Acknowledges.ExceptionOccured(ex, "SetWakeupCallCallback");
        }
    }

    internal static IExtensible? DeleteWakeupCallCallback(RequestDeleteWakeupCall message, IClient client)
    {
        try
        {
            if (!CheckAssignOps(client.UserID, message.TargetExtension, out ResponseAcknowledge ack))
                return ack;

            // The delete is skipped when no hotel service is registered, but success is reported
            // either way.
            InjectionVariables.HotelService?.DeleteWakeupCall(message.TargetExtension);
            return Acknowledges.Success();

        }
        catch (Exception ex)
        {
            Log.LogError(ex, "DeleteWakeupCallCallback got exception");
            return Acknowledges.ExceptionOccured(ex, "DeleteWakeupCallCallback");
        }
    }

    internal static IEnumerable<IClient> GetClientsByDnId(int dnid)
    {
        // An unknown dn id gives an empty result.
        if (!clientsHashes.TryGetValue(dnid, out var ids))
            return Array.Empty<IClient>();
        // The spread copies the clients into a new collection, so callers never enumerate the
        // shared set stored in `clientsHashes`.
        return [.. ids];
    }
}
