/*
 * Handles three client requests: dropping a call, listing hotel wake-up calls, and fanning out a
 * chat message. ProcessDropCall looks up a connection that allows dropping and hands it to call
 * control, turning known exceptions into failure acknowledgements. ProcessGetWakeupCalls collects
 * the extensions in groups where the user holds clear rights and asks the hotel service about each
 * one. SendChatNotifications runs two passes over the recipients. The first pass fills the
 * message's recipient references. The second delivers by recipient type, then records the
 * delivered ids and echoes the message, marked not new, to the sender's own clients or bridge.
 */
using Integration.Crm;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common;

internal static partial class ClientManager
{
	public static async Task<ProtoBuf.IExtensible> ProcessDropCall(IClient client, RequestDropCall request)
	{
		try
		{
			// CC_Drop is passed as the capability the connection must have. When the lookup fails,
			// the method returns the failure acknowledgement set in the out value instead of
			// dropping.
			ActiveConnection connection = FindCallConnection(client, request.LocalConnectionId, request.IsLocal == true, ConnectionCapabilities.CC_Drop, out var failure);
			if (connection == null)
			{
				return failure;
			}
			// If ActionIfRinging is absent, the enum's default value (0) is cast and used as the
			// ringing action.
			await CallControlAPI.DropAsync(connection, (PhoneSystem.DropRingingAction)request.ActionIfRinging.GetValueOrDefault());
			// On a successful drop, the same failure value produced by the lookup is returned as
			// the response.
			return failure;
		}
		catch (PBXIsNotConnected ex)
		{
			// A missing PBX link and a failed drop each get their own message. Any other exception
			// is returned inside the acknowledgement.
			Log.LogException(ex, "ProcessDropCall");
			return Acknowledges.OperationFailed("No connection with CallManager");
		}
		catch (OperationFailed ex2)
		{
			Log.LogException(ex2, "ProcessDropCall");
			return Acknowledges.OperationFailed("Drop operation failed");
		}
		catch (Exception ex3)
		{
			Log.LogException(ex3, "ProcessDropCall");
			return Acknowledges.ExceptionOccured(ex3);
		}
	}

	public static ProtoBuf.IExtensible ProcessGetWakeupCalls(IClient client)
	{
		// Without an extension on the client, the reply is ExtensionNotFound for the user id.
		Extension extension = client.Extension;
		if (extension == null)
		{
			return Acknowledges.ExtensionNotFound(client.UserID);
		}
		// The set removes duplicates: extension 101 in both group A and group B is reported once.
		HashSet<string> hashSet = new HashSet<string>();
		// Only group memberships whose cumulative rights have assignClearOperations equal to true
		// add members.
		foreach (Group item in from x in ((DN)extension).GroupMembership
			where x.CumulativeRights.assignClearOperations == true
			select x.Group)
		{
			// Only members whose DN is an Extension are added. Other DN kinds in the group are
			// ignored.
			hashSet.UnionWith(from x in item.GroupMembers
				where x.DN is Extension
				select x.DN.Number);
		}
		ResponseWakeupCalls responseWakeupCalls = new ResponseWakeupCalls();
		foreach (string item2 in hashSet)
		{
			WakeupCall wakeupCall = new WakeupCall
			{
				ExtensionNumber = item2
			};
			// The hotel service fills status through ref. If HotelService is null, the call is
			// skipped, status stays empty and When stays null.
			string status = "";
			WakeupCall wakeupCall2 = wakeupCall;
			System.DateTime? dateTime = InjectionVariables.HotelService?.GetWakeupCall(item2, ref status);
			// A missing date leaves When unset.
			if (dateTime.HasValue) wakeupCall2.When = dateTime.Value;
			wakeupCall.Status = status;
			responseWakeupCalls.WakeupCalls.Add(wakeupCall);
		}
		return responseWakeupCalls;
	}

	/// <summary>
	/// Отсылает сообщение, если разрешен чат (<see cref="ChatAllowed" />)
	/// и в сообщении задан идентификатор (Id) и идентификатор беседы (IdConversation).
	/// Получателями становятся все клиенты с <see cref="FindLoggedInClient" /> по ExtNumber. Также
	/// анонимные клиенты с <see cref="GetClientsByToken" /> по значениям ExtNumber и IdConversation.
	/// Если у получателя IsRemoved, сообщение ему не отсылается. Также для получателей обновляются Delivery
	/// + ChatManager.SetDelivered. В конце сообщение отсылается клиентам отправителя, для свойства IsNew
	/// выставлено false.
	/// </summary>
	/// <param name="msg">Сообщение для отправки, должны быть заданы Id, IdConversation. Значения получателей и статусов
	/// будут заполнены.</param>
	/// <param name="recps">Получатели и их статус доставки.</param>
	/// <returns>
	/// Задача успешного завершения операции.
	/// </returns>
	public static async Task SendChatNotifications(ChatMessage msg, bool anonymousActive, Dictionary<int, ChatRecipient> recps, ChatFilesManager.ChatFileRunTime? cfrt, string[] excludeBridge)
	{
		if (ChatAllowed && msg.Id.HasValue && msg.IdConversation.HasValue)
		{
			// Each bridge number receives the message at most once, even when several recipients
			// share it.
			HashSet<string> sentToBridges = new HashSet<string>();
			if (msg.SenderBridgeNumber == "webrtc")
			{
				// IsAnonymousActive is set only when the sender is on the "webrtc" bridge.
				msg.IsAnonymousActive = anonymousActive;
			}
			HashSet<int> delivered = new HashSet<int>();
			IEnumerable<IClient> senderClients = null;
			// Recipients see IsNew true. It is set back to false before the echo to the sender.
			msg.IsNew = true;
			Dictionary<int, ChatRecipientRef> recpsRef = new Dictionary<int, ChatRecipientRef>();
			string senderBridge = null;
			ResponseMyMessages senderBridgeResp = null;
			// The first pass adds a reference for every recipient not marked removed. A reference
			// whose IdRecipient already exists in msg.Recipients is not added again. When a
			// reference is added, recpsRef holds the same object, so Delivery changes made later
			// show up in every message serialized after them.
			foreach (KeyValuePair<int, ChatRecipient> recp in recps)
			{
				var rcpref = new ChatRecipientRef
				{
					IdRecipient = recp.Key,
					Delivery = ChatDeliveryStatus.CDS_NotDelivered,
					IsRead = false,
					IsSender = false,
					MemberGid = recp.Value.MemberGid
				};
				if (!recp.Value.IsRemoved == true)
				{
					// The sender is the recipient whose extension number and bridge number both
					// match the sender's.
					if (recp.Value.ExtNumber == msg.SenderNumber && recp.Value.BridgeNumber == msg.SenderBridgeNumber)
					{
						rcpref.IsSender = true;
					}
					if (!msg.Recipients.Any(x => x.IdRecipient == rcpref.IdRecipient))
					{
						msg.Recipients.Add(rcpref);
					}
					recpsRef.Add(recp.Key, rcpref);
				}
			}
			Log.LogTrace("SendChatNotifications: {Data}", msg);
			bool sentToEverybody = false;
			// In the second pass, the single msg object is changed (Recipient, File) before each
			// send, so every serialization captures the current recipient.
			foreach (KeyValuePair<int, ChatRecipient> keyValuePair in recps)
			{
				if (keyValuePair.Value.IsRemoved == true)
				{
					continue;
				}
				Log.LogTrace("SendChatNotifications msg.Id={MessageId}, rcp={Data}", msg.Id, keyValuePair.Value);
                switch (keyValuePair.Value.RecipientType)
				{
					case ChatRecipientType.CRT_Local:
                        IClient[] recipients = FindLoggedInClient(keyValuePair.Value.ExtNumber);
                        bool n = false;
                        if (recipients.Length != 0)
						{
							// The sender's own clients are kept for the final echo. The break
							// leaves the switch, so Delivery is not set for the sender.
							if (keyValuePair.Value.ExtNumber == msg.SenderNumber && keyValuePair.Value.BridgeNumber == msg.SenderBridgeNumber)
							{
								senderClients = recipients;
								break;
							}
							msg.Recipient = keyValuePair.Value;
							ResponseMyMessages resp1 = new ResponseMyMessages();
							resp1.Messages.Add(msg);
							// Serialized bytes are reused for all clients when there is no file.
							// With a file, msg.File differs per session, so each client gets its
							// own serialization of resp1, which refers to msg.
							var bytes1 = serializer.Serialize(resp1);
							foreach (IClient client1 in recipients)
							{
								if (cfrt != null)
								{
                                    string sid = client1.Session?.SessionID;
                                    if (sid != null)
                                        msg.File = cfrt.GetChatFileFor(sid);
									// n becomes true if any client accepts. With two clients where
									// one fails, the recipient still counts as Delivered.
									n |= NotifyClient(client1, resp1);
                                }
								else
									n |= NotifyClient(client1, resp1, bytes1);
                            }
                            cfrt?.NotifyAboutProgress(recipients);
                        }
                        else
                        {
                            // With no logged-in clients, the recipient stays NotDelivered and the
                            // loop goes on.
                            msg.Recipient = keyValuePair.Value;
                        }
                        recpsRef[keyValuePair.Key].Delivery = n ? ChatDeliveryStatus.CDS_Delivered : ChatDeliveryStatus.CDS_NotDelivered;
                        if (n)
                        {
                            delivered.Add(keyValuePair.Key);
                        }
                        break;
                    case ChatRecipientType.CRT_Anonymous:
                        msg.Recipient = keyValuePair.Value;
                        ResponseMyMessages resp2 = new ResponseMyMessages();
                        resp2.Messages.Add(msg);
                        Log.LogTrace("Sending notification to anonymous: {Data}", msg);
						// Anonymous visitors are found by the token built from ExtNumber and the
						// conversation id.
						var list = GetClientsByToken(keyValuePair.Value.ExtNumber, msg.IdConversation.Value);
                        if (list.Count > 0)
						{
                            if (keyValuePair.Value.ExtNumber == msg.SenderNumber && keyValuePair.Value.BridgeNumber == msg.SenderBridgeNumber)
                            {
                                senderClients = new List<IClient>(list);
                                break;
                            }
							foreach (IClient item in list)
							{
                                if (cfrt != null)
                                {
                                    string sid = item.Session?.SessionID;
                                    if (sid != null)
                                        msg.File = cfrt.GetChatFileFor(sid);
                                }
                                if (item.Session != null)
                                {
                                    // The session's NumberOfChats counter is reset to 0 on each
                                    // delivery attempt.
                                    item.Session["NumberOfChats"] = 0;
                                }
                                if (NotifyClient(item, resp2))
                                {
                                    recpsRef[keyValuePair.Key].Delivery = ChatDeliveryStatus.CDS_Delivered;
                                    delivered.Add(keyValuePair.Key);
                                    // The first normal message a visitor receives marks the
                                    // conversation answered. The IsAnswered flag is then cached in
                                    // the session so that later messages skip the call. Without a
                                    // session, the call repeats on every message.
                                    if (msg.MessageType == ChatMessageType.CMT_Normal)
                                    {
                                        bool? isAnswered = (bool?)(item.Session?["IsAnswered"]);
                                        if (!isAnswered.GetValueOrDefault())
                                        {
                                            await ChatManager.SetExternalAnswered(msg.IdConversation.Value);
                                            if (item.Session != null)
                                            {
                                                item.Session["IsAnswered"] = true;
                                            }
                                        }
                                    }
                                }
                                cfrt?.NotifyAboutProgress(new[] {item});
                            }
                        }
                        break;
                    case ChatRecipientType.CRT_brivoliaBridge:
                        msg.Recipient = keyValuePair.Value;
                        // The sender's own bridge is remembered and forwarded to after the loop,
                        // with IsNew false.
                        if (keyValuePair.Value.ExtNumber == msg.SenderNumber && keyValuePair.Value.BridgeNumber == msg.SenderBridgeNumber)
                        {
                            senderBridge = msg.SenderBridgeNumber;
                            break;
                        }
                        else if (!excludeBridge.Contains(keyValuePair.Value.BridgeNumber) &&
                                 !sentToBridges.Contains(keyValuePair.Value.BridgeNumber))
                        {
                            string debugOut;
                            // The token and file details are formatted only when trace logging is
                            // enabled.
                            if (cfrt != null && Log.IsEnabled(LogLevel.Trace))
                            {
                                debugOut  = cfrt.UploadToken.Value.ToString();
                                Log.LogTrace(
                                "cfrt. dt={DownloadToken}, ut={UploadToken}, bridge={Number}, temp={Filename}",
                                cfrt.DownloadToken,
                                debugOut, 
                                cfrt.BridgeNumber,
                                cfrt.TemporaryFile);
                            }
                            
                            // Bridges get the file view for a null session id.
                            msg.File = cfrt?.GetChatFileFor(null);
                            ResponseMyMessages resp3 = new ResponseMyMessages();
                            resp3.Messages.Add(msg);
                            await BridgeManager.ForwardToBridges(keyValuePair.Value.BridgeNumber, resp3);
                            cfrt?.NotifyAboutProgress(keyValuePair.Value.BridgeNumber);
                            sentToBridges.Add(keyValuePair.Value.BridgeNumber);
                        }
                        break;
                    case ChatRecipientType.CRT_External:
                        msg.Recipient = keyValuePair.Value;
                        // All external recipients go through the single gateway service client.
                        // sentToEverybody is set even when the gateway is missing or refuses, so
                        // later external recipients are skipped. Their Delivery is never updated.
                        if (!sentToEverybody)
                        {
                            if (keyValuePair.Value.ExtNumber == msg.SenderNumber && keyValuePair.Value.BridgeNumber == msg.SenderBridgeNumber)
                            {
                                break;
                            }
                            if (!excludeBridge.Contains(keyValuePair.Value.BridgeNumber))
                            {
                                var msgLocal = new ResponseMyMessages();
                                msgLocal.Messages.Add(msg);
                                msg.File = cfrt?.GetChatFileFor(ChatManager._gatewayService?.Session?.SessionID);
                                if (ChatManager._gatewayService != null &&
                                    NotifyClient(ChatManager._gatewayService, msgLocal))
                                {
                                    cfrt?.NotifyAboutProgress(new[] {ChatManager._gatewayService});
                                    if (cfrt != null)
                                    {
                                        // IsProtected on the file runtime is cleared only after
                                        // the gateway accepts the message.
                                        cfrt.IsProtected = false;
                                    }
                                }
                                sentToEverybody = true;
                            }
                        }
                        break;
                    default:
                        msg.Recipient = keyValuePair.Value;
                        break;
                }
            }

            // Only recipients that at least one client accepted are recorded as delivered. If none
            // were, nothing is recorded.
            if (delivered.Count > 0)
            {
                await ChatManager.SetDelivered(msg.Id.Value, delivered);
            }
            // The echo to the sender goes out after delivery is recorded. It carries the recipient
            // references with their updated Delivery values.
            if (senderClients != null!)
            {
                msg.IsNew = false;
                ResponseMyMessages resp4 = new ResponseMyMessages();
                resp4.Messages.Add(msg);
                var bytes4 = serializer.Serialize(resp4);
                foreach (IClient item2 in senderClients)
                {
                    Log.LogTrace("Send chat notification to sender {UserID}", item2.UserID);
                    if (cfrt != null)
                    {
                        string sid = item2.Session?.SessionID;
                        if (sid != null)
                            msg.File = cfrt.GetChatFileFor(sid);
                        NotifyClient(item2, resp4);
                    }
                    else
                        NotifyClient(item2, resp4, bytes4);
                }
                cfrt?.NotifyAboutProgress(senderClients);
            }
            if (senderBridge != null)
            {
                msg.IsNew = false;
                senderBridgeResp = new ResponseMyMessages();
                senderBridgeResp.Messages.Add(msg);
                // The forward to the sender bridge runs on the thread pool and is not awaited, so
                // the method can return before it finishes.
                _ = Task.Run(() => BridgeManager.ForwardToBridges(senderBridge, senderBridgeResp));
            }
        }
    }

	/// <summary>The company phone book contacts with the requested ids (ids with no contact are left out).</summary>
	public static ProtoBuf.IExtensible ProcessContactsByRef(RequestContactsByRef request)
	{
		var response = new ResponseLookup();
		foreach (var id in request.IntRefs.OfType<int>())
		{
			if (LookupCollection.GetByID(id, ContactType.CompanyPhonebook, 0) is { } contact)
				response.Entries.Add(contact);
		}
		return response;
	}
}
