/*
 * Forwards chat messages, loads a conversation's details for a user, and opens a new conversation
 * from a message, all against PostgreSQL. Forwarding and creation each read one message row, gated
 * by a participation subquery, and pass its text and file on to other send or create methods.
 * SetConversationAsync checks access and builds a member map that mixes database member ids with
 * negative keys for entries it adds itself. It then swaps the caller in for a local member, fills
 * message ids, seen and fetched times and lock flags, and takes the next value of the shared
 * chatSessionSequence counter.
 */
using MyPhone.Notifications;
using Npgsql;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using System.Xml.Linq;

using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Threading;
using System.Data.Common;
using MyPhoneServer;
using System.Text.Json;
using System.Text.Unicode;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{	
	/// <summary>
	/// Manages Chat callbac processing 
	/// </summary>
	internal static partial class ChatManager {
		#region > Methods : Public

#if !MYPHONESERVER // uncalled second copy: forwarding and conversation set-up run through ChatManager.ForwardMessage (ChatManager.cs), ConversationIdFromPartyTask (ChatManager.ConversationFromParty.cs) and UpdateConversation (ChatManager.MessagesAndTransfers.cs)
		/// <summary>
		/// Public entry point that passes every argument unchanged to the private loader, which
		/// reads the message and then creates the conversation.
		/// </summary>
		public static Task CreateConversationByCallbackAsync(int idCnvSrc, int idMessage, string username, bool unarchiveForAll, CancellationToken token) {
			return CreateNewCnvByClientActionSCAsync(idCnvSrc, idMessage, username, unarchiveForAll, token);
		}
#endif

		#endregion ^ ChatEnvelopes : Send Target - Predecessor ^

		#region v ChatEnvelopes : Send Forwarded Message to target v

#if !MYPHONESERVER // uncalled second copy: forwarding and conversation set-up run through ChatManager.ForwardMessage (ChatManager.cs), ConversationIdFromPartyTask (ChatManager.ConversationFromParty.cs) and UpdateConversation (ChatManager.MessagesAndTransfers.cs)
		/// <summary>
		/// When no row matches, idCnvSrc stays 0 and message and file stay null, and these values
		/// are still passed to SendChatMessageAsync, whose result is returned.
		/// </summary>
		public static async Task<bool> SendForwardedChatMessageAsync(IClient client, int idMessage, ChatRecipientType fwdRecpType, CancellationToken token) {
			string? message = null;
			int idCnvSrc = 0;
			ChatFilesManager.ChatFileRunTime file = null;
			using(var connDB = DB.CreateConnection()) {
				// The subquery lets the message row through only when the caller's user id is a
				// conversation member linked to this message as a participant of the requested
				// recipient type.
				using var dbCommand = new NpgsqlCommand(
					"select message,public_file_name,internal_file_name,file_info,fkid_chat_conversation, file_archived from chat_message\r\n" +
					"where id_message=$1 and (select count(*)>0 from chat_participant\r\n" +
					"join chat_conversation_member on fkid_chat_conversation_member=id\r\n" +
					"where fkid_message=$1 and type=$2 and chat_conversation_member.participant_no=$3);",
					connDB
				);
				// Parameters are positional, so the three Add calls must stay in the order $1, $2,
				// $3.
				dbCommand.Parameters.Add(new NpgsqlParameter { Value = idMessage });
				dbCommand.Parameters.Add(new NpgsqlParameter { Value = (int)fwdRecpType });
				dbCommand.Parameters.Add(new NpgsqlParameter { Value = client.UserID });
				// Every returned row overwrites the three locals, so the last row read decides the
				// values that are sent.
				await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) => {
					while(await dr.ReadAsync(t)) {
						idCnvSrc = dr.Get<int>("fkid_chat_conversation");
						message = dr.Get<string>("message");
						file = ChatFilesManager.GetOrAddFile(idMessage, null, idCnvSrc, dr);
					}
				}, token);
			}
			return await SendChatMessageAsync(client, idCnvSrc, message, file, token);
		}
#endif

		#endregion ^ ChatEnvelopes : Send Forwarded Message to target ^



		#region v ChatEnvelopes : Set Conversation v

#if !MYPHONESERVER // uncalled second copy: forwarding and conversation set-up run through ChatManager.ForwardMessage (ChatManager.cs), ConversationIdFromPartyTask (ChatManager.ConversationFromParty.cs) and UpdateConversation (ChatManager.MessagesAndTransfers.cs)
		/// <summary>
		/// A result that is already a ConversationInfo is filled in place; otherwise a new one is
		/// created and filled.
		/// </summary>
		public static async Task SetConversationAsync(IClient client, int idCnv, CancellationToken token, ProtoBuf.IExtensible result, bool meMonitoring) {
			// Falls back to an empty list when the data source is not that type; the list is only
			// used to name the caller's DNs added during the member swap below.
			var extensionsIn = (DataSources.ActiveDirectory as __Contracts.DataSources.ActiveDirectory)?.GetAllLocalExtensions() ?? [];

			await using (var connDB = DB.CreateConnection()) {
				string? party = null;
				string? queue = null;
				bool isExternal = false;
				string? cnvGid = null;

				// For external conversations the party column is the external label, and the third
				// column becomes a boolean telling whether the conversation is external; a missing
				// row makes ok false.
				bool ok = await DBUtils.ExecuteReaderAsync(connDB, "select case when type="+(int)ChatRecipientType.CRT_External + " then external_party_label else party end as party, queue_no, type = " + (int)ChatRecipientType.CRT_External + " as type, cnv_gid from chat_conversation a where id_conversation=:a limit 1;", (dr, t) => {
					party = dr.Get<string>("party");
					queue = dr.Get<string>("queue_no");
					isExternal = dr.Get<bool>("type");
					cnvGid = dr.Get<string>("cnv_gid");
					return Task.CompletedTask;
				},new { a=idCnv}, token);
				if(!ok)
					throw new ArgumentException("conversation does not exist");
				// Access is granted when the caller is the party, the queue, or an extension in
				// the queue, or, for external conversations only, is monitoring or passes
				// IsFreeParty. Because of short-circuiting, party is parsed as an int only when
				// the conversation is external.
				if(client.UserID != party && client.UserID != queue && !ExtensionUtilities.IsNumberInList(party, GetExtInQueue(queue)) && 
					!(isExternal && meMonitoring ) && !(isExternal && IsFreeParty(int.Parse(party), MyPhoneServer.ExtensionUtilities.GetProperParty(client.UserID)))
					)
					throw new ChatNoAccessException("CLIENT_HAS_NO_ACCESS_TO_CONVERSATION");


				// Keys: positive values are database member ids, -1 is the caller, -2 is the
				// queue, -100 minus the number marks extra DNs, and -1000 minus the number marks
				// the swap target, so DN 105 becomes -1105.
				var members = new Dictionary<int, ChatRecipient>();
				if(!(result is MyPhone.Notifications.ConversationInfo cnv)) 
					result = cnv = new MyPhone.Notifications.ConversationInfo();

				cnv.IdConversation = idCnv;
				cnv.ConversationGid = cnvGid;
				cnv.Sessions = GetConversationOpenSessions(idCnv);
				cnv.Members = members;


				bool ext = isExternal;
				string party_ident = party;

				List<IClient> anoClients = null;


				// For external conversations the caller's own user id is used as the number; for
				// internal ones the party is used.
				var me = new ChatRecipient {
					RecipientType = ext && meMonitoring ? ChatRecipientType.CRT_ProgressServer : ChatRecipientType.CRT_Local,
					TargetRef = ext ? ChatRecipientRef.CRT_BusinessCloudCRM_Customer : ChatRecipientRef.CRT_SOLLAVEXExtension,
					ExtNumber = ext ? client.UserID : party_ident
				};
				members[-1] = me;

				if(queue != null) {
					var prIdsInQ = GetQueueOperators(queue);
					var qu = new ChatRecipient {
						RecipientType = ChatRecipientType.CRT_Local,
						TargetRef = ChatRecipientRef.CRT_QM,
						ExtNumber = queue,
						ExtName = ExtensionUtilities.ExtDisplayText(null, client.GetQueueName(queue), null, "Queue") + (!prIdsInQ.Contains(client.UserID) ? " (observer)": "")
					};
					members[-2] = qu;
				}

				// External conversations load member types from 0 up to CRT_Extern, internal ones
				// from CRT_Extern up to 10000. The left join matches extensions on participant_no
				// cast to numeric.
				await DBUtils.ExecuteReaderAsync(connDB, "select id_chat_conversation_member, type, participant_no, c.extension, c.display_name from chat_conversation_member a left join extensions c on c.extension=a.participant_no::numeric where fkid_conversation=$1 and type >= " + (ext ? 0: (int)ChatRecipientType.CRT_External) +" and type <= " + (ext ? (int)ChatRecipientType.CRT_External: 10000), async (dr, t) => {
					var recipientType = (ChatRecipientType)dr.Get<int>("type");
					var no = dr.Get<string>("participant_no");
					var extension = dr.Get<string>("extension");
					var name = dr.Get<string>("display_name");
					if(extension != null && name == null) {
						// Each such member is named from its own clients; anoClients stays for
						// the caller's clients below.
						name = (await ClientManager.GetClientsAsync(extension ?? no.ToString()).ConfigureAwait(false)).FirstOrDefault()?.DisplayName;
					}
					// Local members that have no resolvable name are left out of the map entirely.
					if(name == null && recipientType == ChatRecipientType.CRT_Local) //unknown users should not be added 
						return;
					members.Add(dr.Get<int>("id_chat_conversation_member"),
						new ChatRecipient {
							RecipientType = recipientType,
							TargetRef = recipientType == ChatRecipientType.CRT_Local || recipientType == ChatRecipientType.CRT_ProgressServer || !ext ? null: ChatRecipientRef.CRT_Note,
							ExtNumber = no,
							ExtName = name
						});
				}, new { a = idCnv }, token);






				//me as replacer
				{
					// Picks the number to replace: first the first local non-queue member, else
					// the caller's own entry, else any local non-queue member, else the queue
					// entry. The replacer is the caller's first client when a local member was
					// found, otherwise the calling client.
					string replaceMe = null;
					foreach(var m in members) 
						if(m.Value.RecipientType == ChatRecipientType.CRT_Local && m.Value.TargetRef != ChatRecipientRef.CRT_QM) {
							replaceMe = m.Value.ExtNumber;
							break;
						}
					var replacer = replaceMe != null ? ClientManager.GetClients(client.UserID).FirstOrDefault(): client;
					if(replaceMe == null) {
						replaceMe = members.FirstOrDefault(x => x.Value.ExtNumber == client.UserID).Value?.ExtNumber;
						if(replaceMe == null) {
							replaceMe = members.FirstOrDefault(x => x.Value.RecipientType == ChatRecipientType.CRT_Local && x.Value.TargetRef != ChatRecipientRef.CRT_QM).Value?.ExtNumber;
							replaceMe ??= members.FirstOrDefault(x => x.Value.RecipientType == ChatRecipientType.CRT_Local && x.Value.TargetRef == ChatRecipientRef.CRT_QM).Value?.ExtNumber;
						}
					}


					// Only a local entry for that number that is still present, or that is the
					// queue, is replaced.
					var toRemove = members.FirstOrDefault(x => x.Value.ExtNumber == replaceMe && x.Value.RecipientType == ChatRecipientType.CRT_Local && (!x.Value.IsRemoved || x.Value.IsQM));
					if (toRemove.Value != null) {
						// If the replacer is already a member, nothing is swapped in the map and
						// only the database update below runs.
						var target = members.FirstOrDefault(x => x.Value.ExtNumber == replacer.UserID).Value;

						if(target == null) {
							var toAdd = new List<ChatRecipient>();
							anoClients ??= await ClientManager.GetClientsAsync(client.UserID).ConfigureAwait(false);
							// Only DNs that are not -1 and equal the first available DN are
							// collected, so toAdd normally holds at most one entry.
							var fa = anoClients.FirstOrDefault().FirstAvailableDN;
							foreach(var d in client.AvailableDNs) {
								if(d != -1 && d == fa) 
									toAdd.Add(new ChatRecipient { RecipientType = ChatRecipientType.CRT_Local, ExtNumber = d.ToString(), ExtName = ClientManager.GetExtName(extensionsIn.FirstOrDefault(x => x.Number == d))});
							}
							// Three cases: a removed entry is restored and becomes the target, and
							// is dropped from its old key unless a collected DN has the same
							// number; with no DNs the entry is marked removed under the same key;
							// otherwise the first DN becomes the target and the old entry is
							// dropped.
							if(toRemove.Value.IsRemoved) {
								toRemove.Value.IsRemoved = false;

								var meStillHere = toAdd.Any(x => x.RecipientType == ChatRecipientType.CRT_Local && x.ExtNumber == toRemove.Value?.ExtNumber);
								target = toRemove.Value;

								if(!meStillHere) {
									members.Remove(toRemove.Key);
								}
							}
							else if(toAdd.Count == 0) {
								var removed = new ChatRecipient { RecipientType = ChatRecipientType.CRT_Local, IsRemoved = true, TargetRef = null, ExtNumber = replaceMe, ExtName = toRemove.Value.ExtName };
								members[toRemove.Key] = removed;
								target = toRemove.Value;
							} else {
								target = toAdd.FirstOrDefault();
								members.Remove(toRemove.Key);
							}

							// Starts at 1 because toAdd[0] is the target in the third case. These
							// extra DNs are keyed -100 minus their number, and the target -1000
							// minus its number.
							for(int i=1; i<toAdd.Count; i++)
								members.Add(-100 - int.Parse(toAdd[i].ExtNumber), toAdd[i]);
							members.Add(-1000 - int.Parse(target.ExtNumber), target);
						}


						//remove only extension who has no individual conversation, since we still have the connection, which we used to find it :
						await DBUtils.ExecuteAsync(connDB, "update chat_conversation_member set type=" + (int)ChatRecipientType.CRT_Removed + " where type=" + (int)ChatRecipientType.CRT_Local + " and extension=(select extension from extension where DEVICE_ID=$1 limit 1) and fkid_conversation=$2", replacer.DeviceId, idCnv, token);
					}
				}

				anoClients ??= await ClientManager.GetClientsAsync(client.UserID).ConfigureAwait(false);

				// The caller's picture comes from the first client in anoClients, which is fetched
				// here when it is still null.
				me.Picture = anoClients.FirstOrDefault()?.Picture;

				{
					cnv.IdMessages = new List<long>();
					var requestMessages = new List<long>();
					// Loads the 100 newest messages that are not marked unavailable for the caller
					// as a local participant. ChatMessage is overwritten on every row, so it ends
					// up holding the iss of the oldest of those rows.
					await DBUtils.ExecuteReaderAsync(connDB, "select id_message, iss, message, (not has_attachment or file_archived =true or file_archived is null or file_info is not null) as has_attachment, chat_gid, file_mimetype, file_displayname from chat_message where fkid_chat_conversation=$1 and (select count(*)=0 from json_array_elements(unavailable_reason->'participants') e where e->>'participant_no'=$2 and type=$3) order by ts desc limit 100;", (dr, t) => {
						requestMessages.Add(dr.Get<long>("id_message"));
						cnv.ChatMessage = dr.Get<string>("iss");
						cnv.IdMessages.Add(dr.Get<long>("id_message"));
						return Task.CompletedTask;
					}, new { a = idCnv, b = client.UserID, c = (int)ChatRecipientType.CRT_Local }, token);


					// Maps message ids to DateTime.MaxValue for every message that has a local
					// seen row; it is filled by the third query.
					var hisLast = new Dictionary<int, DateTime>();
					//sets conversation last seen timestamp
					await DBUtils.ExecuteReaderAsync(connDB, "select participant_no, type, max(ts) from chat_seen_private where fkid_chat_message = any($1) and (type=$2 or type=$3) group by participant_no, type;", (dr, t) => {
						// Each member's HasSeen is set to the latest seen time among the loaded
						// messages for its participant number.
						var toResult = getMember(members, dr.Get<string>("participant_no"));
						if(toResult != null)
							toResult.HasSeen = dr.Get<DateTime>("max");
						return Task.CompletedTask;
					}, new { a = requestMessages, b = 1, c = 4 }, token);

					//retrieve temps which have been sent but whom the protocol forgot to say them about read private messages, these are delivered, but displayed as unread if we do not accumulate ours first and than compare with theirs 
					await DBUtils.ExecuteReaderAsync(connDB, "select id_message,array_agg(participant_no) as par,type,max(a.ts) from chat_seen_private a left join chat_message b on id_message=a.fkid_chat_message WHERE fkid_chat_conversation = $1 and (type=$2 or (type=$3 and fkid_chat_message=any($4))) group by id_message, type order by type;", (dr, t) => {
						int idMessage = dr.Get<int>("id_message");
						var tp =  (ChatRecipientType)dr.Get<int>("type");
						var par = dr.Get<List<string>>("par");
						if(tp == ChatRecipientType.CRT_Local)
							hisLast[idMessage] = DateTime.MaxValue;
						// A member gets HasFetched from this row only when it is not removed, not
						// a progress-server entry, not the caller, of the row's type, and not
						// already among the participants who saw the message. For local rows, a
						// whole-queue number also counts as a match.
						foreach(var m in members) {
							var recType = m.Value.RecipientType ?? 0;
							if(m.Value.IsRemoved || recType == ChatRecipientType.CRT_ProgressServer) continue;
							if(recType != tp) continue;
							if(hisLast.TryGetValue(idMessage, out var val) && val < m.Value.HasSeen) continue;
							var par1= getMember(members, m.Value.ExtNumber, true)?.ExtNumber;
							if(m.Value.ExtNumber == client.UserID) continue;
							if(par.Any(x=> par1 == x || (tp == ChatRecipientType.CRT_Local && ExtensionUtilities.IsWholeQueueNumber(x, par1)))) continue;
							if(tp == ChatRecipientType.CRT_Local)
								try {  
									// Example: "42" parses below 1000 and the member is skipped;
									// "#5" or "1005" go on. A non-numeric value throws, the
									// exception is swallowed, and the member goes on too.
									if(par1.Length > 0 && par1[0] != '#' && int.Parse(par1) < 1000) continue;
								} catch(Exception) { }
							m.Value.HasFetched = dr.Get<DateTime>("max");
						}
						return Task.CompletedTask;
					}, new { id=idCnv, a = (int)ChatRecipientType.CRT_Local, b = 3, m = requestMessages}, token);
				}

				cnv.IsExternal = isExternal;
				if(!isExternal) {
					// An internal conversation is locked for the caller when it has no queue.
					// Observing means there is a queue and the first local non-queue member is
					// neither the caller nor a note.
					cnv.IsLockedForMe = queue == null;
					var inLine = cnv.Members.Where(x => x.Value.RecipientType == ChatRecipientType.CRT_Local && x.Value.TargetRef != ChatRecipientRef.CRT_QM).FirstOrDefault();
					cnv.AreYouObserving = queue != null && inLine.Value != null && client.UserID != inLine.Value.ExtNumber && inLine.Value.TargetRef != ChatRecipientRef.CRT_Note;

				} else { 
					// Takes the first non-external member in the map's enumeration order, and its
					// extension info decides whether the caller can pick up and whether the
					// conversation is locked.
					var theOtherGuy = cnv.Members.Values.Where(extNumber => extNumber.RecipientType!= ChatRecipientType.CRT_External).FirstOrDefault();
					ExtensionCtxInfo? theOtherGuyInfo = theOtherGuy != null ? ClientManager.GetExtensionInfo(theOtherGuy.ExtNumber) : null;
					cnv.AreYouObserving = false;
					cnv.CanPickUpExtension = theOtherGuyInfo?.QueueIdMatches(queue) == true;
					cnv.IsLockedForMe = theOtherGuyInfo == null || (!meMonitoring && !cnv.CanPickUpExtension);
				}
				cnv.Queue = queue;

				// Each load takes the next value of the static counter shared by all calls.
				cnv.SessionSequence = chatSessionSequence ++;
			}
		}
#endif

		#endregion ^ ChatEnvelopes : Set Conversation ^
		#region v ChatEnvelopes : Send CreateConversation v

#if !MYPHONESERVER // uncalled second copy: forwarding and conversation set-up run through ChatManager.ForwardMessage (ChatManager.cs), ConversationIdFromPartyTask (ChatManager.ConversationFromParty.cs) and UpdateConversation (ChatManager.MessagesAndTransfers.cs)
		/// <summary>
		/// The query returns a message only when it sits in an external conversation whose queue
		/// number is a local participant of that message. Only $1 is bound; the type values are
		/// concatenated into the text.
		/// </summary>
		private static async Task CreateNewCnvByClientActionSCAsync(int idCnvSrc, int idMessage, string username, bool unarchiveForAll, CancellationToken token) {
			string message = null;
			string queue = null;
			ChatFilesManager.ChatFileRunTime file = null;
			using(var connDB = DB.CreateConnection()) {
				string query =
					"select message, queue_no, public_file_name,internal_file_name,file_info, fkid_chat_conversation, file_archived from chat_message\r\n" +
					"left join chat_conversation b on b.id_conversation=fkid_chat_conversation\r\n" +
					"where id_message=$1 and (select count(*)>0 from chat_participant\r\n" +
					"join chat_conversation_member on fkid_chat_conversation_member=id\r\n" +
					"where fkid_message=$1 and type=" + (int)ChatRecipientType.CRT_Local + " and chat_conversation_member.participant_no=b.queue_no)\r\n" +
					"and type=" + (int)ChatRecipientType.CRT_External + ";";
				using var dbCommand = new NpgsqlCommand(query, connDB);
				dbCommand.Parameters.Add(new NpgsqlParameter { Value = idMessage });
				await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) => {
					while(await dr.ReadAsync(t)) {
						idCnvSrc = (int)dr["fkid_chat_conversation"];
						message = dr["message"] as string;
						file = ChatFilesManager.GetOrAddFile(idMessage, null, idCnvSrc, dr);
						queue = dr["queue_no"] as string;
					}
				}, token);
			}
			// When no row matched, the caller's idCnvSrc is passed through and message, file and
			// queue stay null.
			await CreateNewCnvByClientActionAsync(false, idCnvSrc, username, message, file, queue, null, unarchiveForAll, token);
		}
#endif
		#endregion ^ ChatEnvelopes : Send CreateConversation ^

	}
}
