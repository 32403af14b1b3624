/*
 * Runs maintenance on the chat tables: it deletes chat files no longer referenced by a message,
 * closes open chats that go through messaging or SMS gateway members, and upgrades older chat
 * data. The upgrade is staged by the CHAT_VERSION system parameter. Each stage saves its number
 * once it succeeds, so a later run resumes from the first stage not yet done. The first stage
 * links messages to conversations and participants to members. It creates missing conversation and
 * member rows through two lookup helpers that cache ids per instance. UpdateChatParties repairs
 * member identifiers and conversation parties according to the version being upgraded from.
 */
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Adjuster
{
	/// <summary>
	/// Keeps per-instance caches of conversation and member ids, so one instance should serve a
	/// single upgrade pass; the caches are never cleared.
	/// </summary>
	internal class ChatAdjustments
	{
		private readonly IDbOperationAsync _db;
		private readonly SOLLAVEX.Configuration.IPhoneSystem phoneSystem;
		private readonly ILogger logger;

		/// <summary>
		/// Builds the set of file names referenced by chat_message, each with its ".preview"
		/// companion, then deletes every other file directly in the chat folder; subfolders are not
		/// scanned.
		/// </summary>
		internal async Task RemoveUnboundFiles()
		{
			string folder = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat");
			if (!Directory.Exists(folder))
				return;

			HashSet<string> files = new HashSet<string>();
			await _db.ExecuteReaderAsync($"select internal_file_name from chat_message where internal_file_name is not null;", null, async x =>
			{
				string? f = x["internal_file_name"] as string;
				if (!string.IsNullOrEmpty(f))
				{
					files.Add(f);
					// A stored name "abc" protects both "abc" and "abc.preview" from deletion.
					files.Add(f + ".preview");
				}
				return;
			});

			logger.LogInformation("Deleting unbound chat files...");

			int cnt = 0;
			foreach (string f in Directory.GetFiles(folder))
			{
				// Matches on the bare file name with the default case-sensitive comparer, because
				// the table stores names without the folder.
				if (files.Contains(Path.GetFileName(f)))
					continue;

				File.Delete(f);
				cnt++;
			}

			logger.LogInformation("{Cnt} unbound chat files were deleted", cnt);
		}

		/// <summary>
		/// Maps a party string to its chat_conversation id so repeated messages of the same party
		/// hit the database only once.
		/// </summary>
		private readonly Dictionary<string, int> _partyToId = new Dictionary<string, int>();
		/// <summary>
		/// Keyed by "conversationId_number@pbx"; for example conversation 7 with member 101 on pbx
		/// "" gives "7_101@".
		/// </summary>
		private readonly Dictionary<string, int> _memberId = new Dictionary<string, int>();
		public ChatAdjustments(IDbOperationAsync db, IPhoneSystem phoneSystem, ILogger logger)
		{
			this.phoneSystem = phoneSystem;
			this.logger = logger;
			_db = db;
		}

		internal async Task CloseProxyChats()
		{
			// The CTE closes every unfinished result whose conversation has a type 3 member with
			// one of the listed gateway suffixes, setting reason 6 and the current time. The outer
			// update then archives all members of exactly the conversations that were closed.
			await _db.ExecuteScalarAsync(@"with ids as (
update chat_results set is_finished=true, close_reason=6, closed_at=now()
where not is_finished
and fkid_conversation in (select fkid_conversation from chat_conversation_member where type=3 and 
    (participant_pbx like '%.facebook.messenger' or participant_pbx like '%.bandwidth.sms' or participant_pbx like '%.telnyx.sms' or participant_pbx like '%.flowroute.sms' or participant_pbx like '%.hostprofis.sms' or participant_pbx like '%.twilio.sms'))
returning chat_results.fkid_conversation)
update chat_conversation_member set is_archived=true where fkid_conversation in (select fkid_conversation from ids);");
		}

		/// <summary>
		/// Returns the cached id, otherwise the existing chat_conversation row for the party,
		/// otherwise inserts a new one; the result is cached in every case.
		/// </summary>
		private async Task<int> GetConversationId(string party)
		{
			if (!_partyToId.TryGetValue(party, out int idc))
			{
				List<NpgsqlParameter> pd = new List<NpgsqlParameter> { new NpgsqlParameter<string>("party", party) };
				object? id = await _db.ExecuteScalarAsync($"select id from chat_conversation where party=:party", pd.ToArray());
				if (id is int)
					idc = (int)id;
				else
				{
					// A party containing "@webrtc" is stored as external and also gets a finished
					// chat_results row.
					bool external = party.Contains("@webrtc");
					pd.Add(new NpgsqlParameter<bool>("external", external));
					id = await _db.ExecuteScalarAsync($@"insert into chat_conversation (party, is_external) values (:party, :external) returning id;", pd.ToArray());
					if (id is int)
						idc = (int)id;

					if (external)
					{
						// Marks the new external chat as answered when any message of that party
						// has a sender participant with an empty pbx.
						bool answered = (await _db.ExecuteScalarAsync($"select count(id_message)>0 as answered from chat_participant join chat_message on id_message=fkid_message where party=:party and is_sender and participant_pbx='';", pd.ToArray())) as bool? ?? false;
						NpgsqlParameter[] prms = { new NpgsqlParameter<int>("idcnv", idc), new NpgsqlParameter<bool>("answered", answered) };
						await _db.ExecuteScalarAsync($@"insert into chat_results (fkid_conversation, is_finished, is_answered) values (:idcnv, true, :answered);", prms);
					}

					logger.LogTrace("Created IdConversation={Idc}, party={Party}", idc, party);
				}
				_partyToId.Add(party, idc);
			}
			return idc;
		}

		/// <summary>
		/// Looks up or inserts the member for a conversation, number and pbx; the name is not part
		/// of the key, so the first name seen is kept.
		/// </summary>
		private async Task<int> GetMemberId(int idc, string no, string pbx, string name)
		{
			string code = idc + "_" + no + "@" + pbx;
			if (!_memberId.TryGetValue(code, out int idcm))
			{
				NpgsqlParameter[] pd =
				{
					new NpgsqlParameter<int>("idc", idc),
					new NpgsqlParameter<string>("no", no),
					new NpgsqlParameter<string>("pbx", pbx),
					new NpgsqlParameter<string>("name", name)
				};
				object? id = await _db.ExecuteScalarAsync($"select id from chat_conversation_member where fkid_conversation=:idc and participant_no=:no and participant_pbx=:pbx", pd);
				if (id is int)
					idcm = (int)id;
				else
				{
					id = await _db.ExecuteScalarAsync($"insert into chat_conversation_member (fkid_conversation, participant_no, participant_pbx, participant_name) values (:idc, :no, :pbx, :name) returning id;", pd);
					if (id is int)
						idcm = (int)id;
					logger.LogTrace("ConversationMember is created id={Idcm}, member={No}@{Pbx} '{Name}'", idcm, no, pbx, name);
				}
				_memberId.Add(code, idcm);
			}
			return idcm;
		}

		/// <summary>
		/// Runs only the stages above the stored CHAT_VERSION; a missing or non-numeric value
		/// counts as 0, and 4 or higher skips everything.
		/// </summary>
		internal async Task AdjustChatConversations(CancellationToken token)
		{
			string chatver = phoneSystem.GetParameterValue("CHAT_VERSION");
			int ver = 0;
			if (!string.IsNullOrEmpty(chatver))
				if (int.TryParse(chatver, out int v))
					ver = v;

			if (ver >= 4)
				return;

			logger.LogInformation("AdjustChatConversations() is started");
			if (ver < 1)
			{
				// One parameter object is reused for every message; its value is set just before
				// each participant query.
				NpgsqlParameter<int> idPrm = new NpgsqlParameter<int>("idm", 0);
				NpgsqlParameter[] prms = { idPrm };
				try
				{
					// Links each message without a conversation; an error on one row is logged and
					// that row is skipped.
					await _db.ExecuteReaderAsync("select id_message, party from chat_message where fkid_chat_conversation is null order by id_message;", null, async x =>
					{
						int idm = 0;
						try
						{
							if (token.IsCancellationRequested)
								return;
							idm = (int)x["id_message"];
							string? party = x["party"] as string;
							// Without a stored party, the party is rebuilt from the message
							// participants, for example "200@x" and "101" become "101:200@x".
							if (string.IsNullOrEmpty(party))
							{
								HashSet<string> participants = new HashSet<string>();
								idPrm.Value = idm;
								await _db.ExecuteReaderAsync($"select participant_no, participant_pbx from chat_participant where fkid_message=:idm;", prms, async y =>
								{
									string no = y["participant_no"] as string ?? "";
									string pbx = y["participant_pbx"] as string ?? "";
									if (!string.IsNullOrEmpty(pbx))
										no += "@" + pbx;
									participants.Add(no);
									return;
								});
								party = string.Join(":", participants.OrderBy(z => z));
							}

							// A message whose party is still empty is left unlinked and is picked
							// up again on the next run.
							if (!string.IsNullOrEmpty(party))
							{
								int idc = await GetConversationId(party);
								await _db.ExecuteScalarAsync($"update chat_message set fkid_chat_conversation=:idc where id_message=:idm",
									new NpgsqlParameter[] { new NpgsqlParameter<int>("idc", idc), new NpgsqlParameter<int>("idm", idm) });
							}
							else
								logger.LogWarning("Ignoring chat_message with id_message={Value}. Required fields are empty.", idm);
						}
						catch (Exception e)
						{
							logger.LogException(e);
						}
					}, token);

					if (token.IsCancellationRequested)
						return;

					// Runs after messages are linked, because it reads each message's conversation
					// id to find or create the member.
					await _db.ExecuteReaderAsync($"select id_participant, participant_no, participant_pbx, participant_name, fkid_chat_conversation from chat_participant inner join chat_message on fkid_message=id_message where fkid_chat_conversation_member is null;", null, async x =>
					{
						int idp = 0;
						try
						{
							if (token.IsCancellationRequested)
								return;
							idp = (int)x["id_participant"];
							string no = x["participant_no"] as string ?? "";
							string pbx = x["participant_pbx"] as string ?? "";
							string name = x["participant_name"] as string ?? "";
							// A message that is still unlinked makes this cast throw; the row is
							// logged and skipped.
							int idc = (int)x["fkid_chat_conversation"];
							int idcm = await GetMemberId(idc, no, pbx, name);
							await _db.ExecuteScalarAsync($"update chat_participant set fkid_chat_conversation_member=:idcm where id_participant=:idp",
								new NpgsqlParameter[] { new NpgsqlParameter<int>("idcm", idcm), new NpgsqlParameter<int>("idp", idp) });
						}
						catch (Exception e)
						{
							logger.LogException(e);
						}
					}, token);

					// On cancellation the version is not saved, so the stage repeats next time; it
					// only touches rows that are still null.
					if (token.IsCancellationRequested)
						return;

					phoneSystem.SetParameter("CHAT_VERSION", "1");
					ver = 1;
				}
				catch (Exception e)
				{
					logger.LogException(e);
					return;
				}
			}

			if (ver < 2)
			{
				try
				{
					// Each update only fills rows where type is still null, so the order decides
					// which rule wins: a member with pbx "webrtc" gets 2 before the catch-all 1.
					await _db.ExecuteScalarAsync(@"update chat_conversation_member set type=2 where type is null and participant_pbx='webrtc';
update chat_conversation_member set type=5 where type is null and participant_no='BRIVOLIA' and (participant_pbx='' or participant_pbx is null);
update chat_conversation_member set type=0 where type is null and (participant_pbx='' or participant_pbx is null);
update chat_conversation_member set type=1 where type is null;");

					phoneSystem.SetParameter("CHAT_VERSION", "2");
					ver = 2;
				}
				catch (Exception e)
				{
					logger.LogException(e);
					return;
				}
			}

			if (ver < 3)
			{
				try
				{
					// Makes every type 0 member a moderator.
					await _db.ExecuteScalarAsync(@"update chat_conversation_member set moderator=true where moderator=false and type=0;");

					phoneSystem.SetParameter("CHAT_VERSION", "3");
					ver = 3;
				}
				catch (Exception e)
				{
					logger.LogException(e);
					return;
				}
			}

			// Set GID
			if (ver < 4)
			{
				try
				{
					// Each identifier is a 25-character text made from random digits and the
					// current microseconds, padded with a random number when shorter.
					// Conversations that have a type 1 member get no cnv_gid, and type 1 members
					// get no member_gid.
					await _db.ExecuteScalarAsync(@"update chat_conversation set cnv_gid=lpad(substr(random()::text,3) || EXTRACT(MICROSECONDS FROM clock_timestamp()),25,((random()*1000)::integer)::text) 
where cnv_gid is null and 0=(select count(*) from chat_conversation_member where fkid_conversation=chat_conversation.id and type=1);
update chat_conversation_member set member_gid=lpad(substr(random()::text,3) || EXTRACT(MICROSECONDS FROM clock_timestamp()),25,((random()*1000)::integer)::text) where member_gid is null and type <> 1;
update chat_message set msg_gid=lpad(substr(random()::text,3) || EXTRACT(MICROSECONDS FROM clock_timestamp()),25,((random()*1000)::integer)::text) where msg_gid is null;");

					phoneSystem.SetParameter("CHAT_VERSION", "4");
					ver = 4;
				}
				catch (Exception e)
				{
					logger.LogException(e);
					return;
				}
			}

			logger.LogInformation("AdjustChatConversations() is finished");
		}

		internal async Task UpdateChatParties(Version adjustFrom)
		{
			if (adjustFrom >= new Version("20.0.5.542"))
				return;
			try
			{
				// Type 0 members whose gid is missing or shorter than 36 bytes take the EXTGUID
				// property of the dn that has the same value as their number. Short gids of type 1
				// members are cleared.
				await _db.ExecuteScalarAsync($@"update chat_conversation_member set member_gid=(select dnprop.value from dnprop inner join dn on (fkiddn=iddn and dnprop.name='EXTGUID') where dn.value=participant_no)
where is_removed=false and type=0 and (member_gid is null or octet_length(member_gid)<36);
update chat_conversation_member set member_gid=null where is_removed=false and type=1 and octet_length(member_gid)<36;");
			}
			catch (Exception e)
			{
				logger.LogException(e);
			}

			// Reached even when the first block failed, because its error is only logged.
			if (adjustFrom >= new Version("20.0.5.9"))
				return;
			try
			{
				// Rebuilds each party from its non-removed members as "no" or "no@pbx", joined by
				// ":" and sorted by number and pbx. It covers internal chats and unfinished
				// external chats with no type 2 member, and updates only parties that differ.
				await _db.ExecuteScalarAsync(@"with real as 
(select chat_conversation.id, party,
STRING_AGG(
	case when chat_conversation_member.participant_pbx = '' then chat_conversation_member.participant_no
	else chat_conversation_member.participant_no || '@' || chat_conversation_member.participant_pbx end, 
	':' ORDER BY chat_conversation_member.participant_no, chat_conversation_member.participant_pbx ASC) as real_party
from chat_conversation
join chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed)
where (is_external = false or ((select not is_finished from chat_results where fkid_conversation = chat_conversation.id) and 0=(select count(id) from chat_conversation_member where type=2 and fkid_conversation = chat_conversation.id)))
group by chat_conversation.id)
update chat_conversation set party = real_party 
from real where chat_conversation.id=real.id and real.party <> real_party;");
			}
			catch (Exception e)
			{
				logger.LogException(e);
			}
		}
	}
}
