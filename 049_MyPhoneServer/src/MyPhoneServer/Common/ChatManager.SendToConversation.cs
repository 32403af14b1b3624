using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
	internal static partial class ChatManager
	{
		/// <summary>
		/// Sends message to the conversation.
		/// It inserts message into DB and send notification.
		/// </summary>
		/// <param name="tr">Optional transaction to use. Can be null</param>
		/// <param name="token">Cancellation token to use</param>
		public static async Task<(int MessageId, ResponseAcknowledge Result, Dictionary<int, ChatRecipient> Clients, Action pushConfigChanged)> SendChatToConversation(
			NpgsqlConnection connDB,
			NpgsqlTransaction? tr,
			CancellationToken token,
			ChatMessage msg,
			string? qNo = null,
			ChatFilesManager.ChatFileRunTime? file = null,
			string? excludeFilter = null)
		{
			// get the conversation id
			if (msg.IdConversation == null)
				return (0, Acknowledges.InvalidOperation("IdConversation is no specified"), null, null);

			ResponseAcknowledge? acknowledge = null;
			int idMessage = 0,
				idCnv = msg.IdConversation.Value;

			//no checks here; IdCnv is not an external API, message creator must check
			// send to all participants
			string? senderExt = msg.SenderNumber;
			string? senderPbx = msg.SenderBridgeNumber;
			string? senderName = msg.SenderName;
			string? message = msg.Message;
			DateTime dtSent = DateTime.UtcNow;
			if(msg.Time == null)
				msg.Time = dtSent;
			else
				dtSent = (DateTime)msg.Time;

			var msgType = msg.MessageType ?? ChatMessageType.CMT_Normal;
			Log.LogDebug("SendChatToConversation(*, {Id}, {Sender}, {BridgeNumber}, {Name}, *)", idCnv, senderExt, senderPbx, senderName);

			var recipients = new Dictionary<int, ChatRecipient>();
			bool metadataChanged = false;
			Action? pushConfigChanged = null;

			var senderRef = msg.Recipients.FirstOrDefault(x => x.IsSender == true);
			string? senderGid = senderRef?.MemberGid;
			int? senderId = senderRef?.IdRecipient;

			Log.LogTrace("Sender gid={Gid}, Id={Id}", senderGid, senderId);
			ChatRecipient? sender = null;

			try
			{
				if (msg.ReplyOnMsgGid != null && msg.ReplyOnIdMessage == null)
				{
					using NpgsqlCommand cmd = new("select id_message from chat_message where msg_gid=$1;", connDB);

					cmd.Parameters.Add(new NpgsqlParameter { Value = msg.ReplyOnMsgGid });
					await cmd.PrepareAsync(token);
					var mesId = await cmd.ExecuteScalarAsync(token);
					if (mesId != null && mesId != DBNull.Value)
						msg.ReplyOnIdMessage = (int)mesId;
					else
					{
						Log.LogError("Cannot find id_message for {Id}", msg.ReplyOnMsgGid);
						msg.ReplyOnMsgGid = null;
					}
				}
				else if (msg.ReplyOnMsgGid == null && msg.ReplyOnIdMessage != null)
				{
					using NpgsqlCommand cmd = new("select msg_gid from chat_message where id_message=$1;", connDB);
					cmd.Parameters.Add(new NpgsqlParameter { Value = msg.ReplyOnIdMessage.Value });
					await cmd.PrepareAsync(token);
					var mesId = await cmd.ExecuteScalarAsync(token);
					if (mesId != null && mesId != DBNull.Value)
						msg.ReplyOnMsgGid = mesId as string;
					else
					{
						Log.LogError("Cannot find msg_gid for {Id}", msg.ReplyOnIdMessage);
						msg.ReplyOnIdMessage = null;
					}
				}

				// Collect members
				using (NpgsqlCommand cmd = new($"select id, participant_no, participant_pbx," +
					" participant_name, participant_email, participant_phone, user_data, type, is_removed, is_whisperer, member_gid" +
					$" from chat_conversation_member where fkid_conversation = :idcnv {excludeFilter};", connDB))
				{
					cmd.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
					await cmd.PrepareAsync(token);
					using var r = await cmd.ExecuteReaderAsync(token);
					while (await r.ReadAsync(token))
					{
						int id = (int)r["id"];
						string? participant = r["participant_no"] as string;
						string? participantPbx = r["participant_pbx"] as string;
						string? participantName = r["participant_name"] as string;
						string? participantEmail = r["participant_email"] as string;
						string? participantPhone = r["participant_phone"] as string;
						string? userData = r["user_data"] as string;
						ChatRecipient val = new()
						{
							IdRecipient = id,
							ExtNumber = participant,
							BridgeNumber = participantPbx,
							Name = participantName,
							Email = participantEmail,
							PhoneNumber = participantPhone,
							UserData = userData,
							IsRemoved = (bool)r["is_removed"],
							IsQM = (bool)r["is_whisperer"],
							MemberGid = r["member_gid"] as string
						};
						object dbval = r["type"];
						if (dbval != DBNull.Value)
							val.RecipientType = (ChatRecipientType)(int)dbval;

						recipients[id] = val;

						if (!string.IsNullOrEmpty(senderGid))
						{
							if (val.MemberGid == senderGid)
							{
								sender = val;
							}
						}
						else if (id == senderId)
						{
							sender = val;
						}
					}
				}

				if (sender == null)
				{
					KeyValuePair<int, ChatRecipient>[] candidates;
					if (!string.IsNullOrEmpty(senderPbx))
						candidates = recipients.Where(x => x.Value.BridgeNumber == senderPbx).ToArray();
					else
						candidates = recipients.Where(x => x.Value.ExtNumber == senderExt).ToArray();

					//prefer members who are not removed (or whisperers)
					sender = candidates.FirstOrDefault(x => !x.Value.IsRemoved || x.Value.IsQM).Value;
					if (sender == null)
						sender = candidates.FirstOrDefault().Value; //no matter who
				}

				if (msgType == ChatMessageType.CMT_Normal)
				{
					if (sender == null || (sender.IsRemoved && !sender.IsQM))
					{
						Log.LogWarning("SendChatToConversation(): removed user {Value} trying to send message", senderExt);
						return (idMessage, Acknowledges.NoPermission(), null, null);
					}
				}

				if (sender?.IdRecipient == null)
				{
					Log.LogDebug("SendChatToConversation() cannot find sender id");
					return (idMessage, Acknowledges.NoPermission(), null, null);
				}

				if (!String.IsNullOrEmpty(senderName) && sender.Name != senderName)
				{
					sender.Name = senderName;
					metadataChanged = true;
				}

				if (metadataChanged)
				{
					//update sender name from client
					using NpgsqlCommand cmd = new("update chat_conversation_member set participant_name=:name where id=:id;", connDB);
					cmd.Parameters.Add(new NpgsqlParameter<int>("id", (int)sender.IdRecipient));
					cmd.Parameters.Add(new NpgsqlParameter<string?>("name", senderName));
					await cmd.PrepareAsync(token);
					await DBUtils.ExecuteCommandAsync(cmd, token);
				}

				if (recipients.Count == 0)
				{
					Log.LogDebug("SendChatToConversation() cannot find recipients");
					return (idMessage, Acknowledges.InvalidOperation("There are no recipients available"), null, null);
				}

				//insert message (current) and participants
			}
			catch (Exception ex)
			{
				Log.LogException(ex, "SendChatToConversation");
				return (idMessage, Acknowledges.ServerIsBusy, null, null);
			}

			bool mustPushScreen = false;
			HashSet<string> sendPushTo = new ();
			NpgsqlTransaction? nestedTran = null;
			if (tr == null)
				nestedTran = await connDB.BeginTransactionAsync(token);
			try
			{
				int senderIdMember = (int)sender.IdRecipient!;

				const string CmdUpdateConversation = "update chat_conversation_member set is_archived=false " +
					"where fkid_conversation=:idcnv and is_removed=false and is_archived;\r\n" +
					"INSERT INTO chat_message (message, party, time_sent, public_file_name, internal_file_name, fkid_chat_conversation, message_type, msg_gid, param, edited_at, replyon_id, replyon_msg_gid, group_no, forward_id, file_archived) " +
					"VALUES (:message, :party, :dtsent, :pubfile, :intfile, :idcnv, :messagetype, :msg_gid, :param, :edited_at, :replyon_id, :replyon_msg_gid, :grpNo, :fwdid, :file_archived) " +
					"RETURNING id_message;";
				using (NpgsqlCommand cmd = new(CmdUpdateConversation, connDB, tr ?? nestedTran))
				{
					cmd.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
					cmd.Parameters.Add(new NpgsqlParameter<string?>("message", message));
					cmd.Parameters.Add(new NpgsqlParameter<int>("messagetype", (int)msgType));
					cmd.Parameters.Add(new NpgsqlParameter<string>("party", ""));
					cmd.Parameters.Add(new NpgsqlParameter<string?>("msg_gid", msg.MsgGid));
					cmd.Parameters.Add(new NpgsqlParameter<string?>("param", msg.Param));
					cmd.Parameters.Add(new NpgsqlParameter<DateTime>("dtsent", dtSent.ToUniversalTime()));
					if (qNo != null)
						cmd.Parameters.Add(new NpgsqlParameter<string>("grpNo", qNo));
					else
						cmd.Parameters.Add(new NpgsqlParameter("grpNo", DBNull.Value));
					if (msg.Forwarded?.OriginalMsgId != null)
						cmd.Parameters.Add(new NpgsqlParameter<int>("fwdid", (int)msg.Forwarded.OriginalMsgId));
					else
						cmd.Parameters.Add(new NpgsqlParameter("fwdid", DBNull.Value));

					if (file?.PublicFileName != null)
						cmd.Parameters.Add(new NpgsqlParameter<string?>("pubfile", file.PublicFileName));
					else
						cmd.Parameters.Add(new NpgsqlParameter("pubfile", DBNull.Value));
					if (file?.InternalFileName != null)
						cmd.Parameters.Add(new NpgsqlParameter<string?>("intfile", file.InternalFileName));
					else
						cmd.Parameters.Add(new NpgsqlParameter("intfile", DBNull.Value));
					cmd.Parameters.Add(new NpgsqlParameter<bool>("file_archived", file?.IsArchived ?? false));
					if (msg.EditedAt != null)
						cmd.Parameters.Add(new NpgsqlParameter<DateTime>("edited_at", ((DateTime)msg.EditedAt).ToUniversalTime()));
					else
						cmd.Parameters.Add(new NpgsqlParameter("edited_at", DBNull.Value));

					if (msg.ReplyOnMsgGid != null)
						cmd.Parameters.Add(new NpgsqlParameter<string>("replyon_msg_gid", msg.ReplyOnMsgGid));
					else
						cmd.Parameters.Add(new NpgsqlParameter("replyon_msg_gid", DBNull.Value));

					if (msg.ReplyOnIdMessage != null)
						cmd.Parameters.Add(new NpgsqlParameter<int>("replyon_id", msg.ReplyOnIdMessage.Value));
					else
						cmd.Parameters.Add(new NpgsqlParameter("replyon_id", DBNull.Value));

					await cmd.PrepareAsync(token);
					idMessage = await DBUtils.ExecuteCommandAsync(cmd, token);
				}
				bool mustInsertUnread = msgType != ChatMessageType.CMT_Normal || sender.RecipientType != ChatRecipientType.CRT_Anonymous;
				// Insert message for itself, without flags
				const string CmdChatParticipant = "INSERT INTO chat_participant (fkid_message, is_received, is_sender, time_received, fkid_chat_conversation_member, is_visible) " +
												  "VALUES (:fkid, false, true, :dtsent, :idmember, :isvisible);";
				using (NpgsqlCommand cmd = new(CmdChatParticipant, connDB, tr ?? nestedTran))
				{
					cmd.Parameters.Add(new NpgsqlParameter<int>("fkid", idMessage));
					cmd.Parameters.Add(new NpgsqlParameter<DateTime>("dtsent", dtSent.ToUniversalTime()));
					cmd.Parameters.Add(new NpgsqlParameter<int>("idmember", senderIdMember));
					cmd.Parameters.Add(new NpgsqlParameter<bool>("isvisible", mustInsertUnread));

					await cmd.PrepareAsync(token);
					await DBUtils.ExecuteCommandAsync(cmd, token);
				}
				const string CmdParticipant = "INSERT INTO chat_participant (fkid_message, is_received, is_sender, fkid_chat_conversation_member) VALUES (:fkid, false, false, :idmember);";
				using (NpgsqlCommand cmd = new(CmdParticipant, connDB, tr ?? nestedTran))
				{
					cmd.Parameters.Add(new NpgsqlParameter<int>("fkid", idMessage));
					cmd.Parameters.Add(new NpgsqlParameter<int>("idmember", senderIdMember));
					await cmd.PrepareAsync(token);

					foreach (var r in recipients)
					{
						if (r.Value.IsRemoved)
							continue;

						if (r.Key == senderIdMember)
							continue;

						cmd.Parameters["idmember"].Value = r.Key;
						await DBUtils.ExecuteCommandAsync(cmd, token);

						if (r.Value.RecipientType == ChatRecipientType.CRT_Local && ClientManager.ChatAllowed)
						{
							bool canSend = true;
#if !MYPHONESERVER // quick-chat state of a logged-in user: the configuration model of this revision keeps none, so every local recipient is pushed
							if (qNo != null)
							{
								void forEachUser(DN dn)
								{
									if (dn.LoggedInUser.QuickChatActivated == false)
										canSend = false;
								}

								ObjectModel.InvokeOnDNType(qNo, forEachUser);
							}
							else if (sender.RecipientType == ChatRecipientType.CRT_Local || sender.RecipientType == ChatRecipientType.CRT_BRIVOLIA_WEB_CLIENT)
							{
								void forEachUser(DN dn)
								{
									if (dn.LoggedInUser.QuickChatActivated == false)
										canSend = false;
								}
								ObjectModel.InvokeOnDNType(r.Value.ExtNumber!, forEachUser);
							}
#endif
							if (canSend)
							{
								mustPushScreen = true;
								sendPushTo.Add(r.Value.ExtNumber!);
							}
						}
					}
				}

				if (nestedTran != null)
				{
					await nestedTran.CommitAsync();
					await nestedTran.DisposeAsync();
				}
				file?.SetMessageId(idMessage, idCnv); //file has been sent with this message - attach

				if (!mustPushScreen)
				{
					//check external users, if any -- do a callback (since callback is maintainig its own data)
					var external = recipients.FirstOrDefault(x => x.Value.RecipientType == ChatRecipientType.CRT_External);
#if !MYPHONESERVER // activity tracking of external users: no part declares it
					if (external.Value?.IdRecipient == senderIdMember)
						pushConfigChanged = () => UserActivityManager.Instance.NotifyIsActive(external.Value.ExtNumber!);
#endif
				}

				acknowledge = new ResponseAcknowledge
				{
					Success = true,
					Message = "Request has been successfully processed",
					ErrorType = ErrorCodes.Success
				};

				if (sendPushTo.Count != 0)
					_ = Task.Run(async () =>
					{
#if !MYPHONESERVER // the push goes out through SendChatPush (ChatManager.BridgeSync.cs)
						await ChatMessageNotifier.NotifyNewMessage(
							pbxSender: sender.BridgeNumber!, sendPushTo.ToArray(),
							msgType, message, senderName, msg: msg, idCnv: idCnv);
#else
						foreach (var to in sendPushTo)
							await SendChatPush(sender, senderName, message, to, idCnv, idMessage, msgType, file);
#endif
					});
			}
			catch (Exception ex)
			{
				Log.LogException(ex, "SendChatToConversation");
				if (nestedTran != null)
					await nestedTran.DisposeAsync(); //rolls back if not committed
				acknowledge = Acknowledges.ExceptionOccured(ex, "SendChatToConversation");
			}

			if (msgType != ChatMessageType.CMT_Normal)
				if (sender.RecipientType == ChatRecipientType.CRT_Anonymous)
					recipients.Remove((int)sender.IdRecipient!);

			if (Log.IsEnabled(LogLevel.Debug))
				Log.LogDebug("SendChatToConversation returns: Id={Id}, Recipients: {Data}",
					idMessage, string.Join(',', recipients.Keys));

			return (idMessage, acknowledge, recipients, pushConfigChanged);
		}
	}
}
