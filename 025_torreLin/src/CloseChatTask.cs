/*
 * Runs as a scheduled job that closes open queue chats with an external member once their last
 * message is at least the configured number of days old. A single SQL statement does this in four
 * chained steps. It marks the chat results finished with close reason 6, archives every member of
 * those conversations, adds a closing system message to each conversation, and adds a participant
 * row linking that message to each member.
 */
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;
using System.Text;
using SOLLAVEX.Configuration;

namespace _torreLin;

class CloseChatTask(IPhoneSystem phoneSystem, IDbOperationAsync db, ILogger<CloseChatTask> logger) : IJob
{
	public const string CloseChatAfterDaysParamName = "CLOSE_CHAT_AFTER_DAYS";

	/// <summary>
	/// Parsed once and reused. {0} becomes the day count, so 3 gives the interval '3 day'.
	/// </summary>
	static readonly CompositeFormat CloseQuery = CompositeFormat.Parse(
		"""
		with ids as (
		update chat_results set is_finished=true, close_reason=6, closed_at=now()
		where not is_finished --for not closed chats only
		and (select queue_no from chat_conversation where id=fkid_conversation) is not null
		and fkid_conversation in (select fkid_conversation from chat_conversation_member where type=3)
		and (now() - (select time_sent from chat_message where fkid_chat_conversation=chat_results.fkid_conversation order by time_sent desc limit 1)) >= '{0} day'
		returning chat_results.fkid_conversation)
		, members as (
		update chat_conversation_member set is_archived=true where fkid_conversation in (select fkid_conversation from ids) returning id, fkid_conversation, type<>0 as sender)
		, newmessage as (
		INSERT INTO chat_message select nextval('schat_message'::regclass), 'Chat has been automatically closed due to inactivity.', now(), null, null, null, fkid_conversation, 16, lpad(substr(random()::text,3) || EXTRACT(MICROSECONDS FROM clock_timestamp()),25,((random()*1000)::integer)::text),
		null, null, null, null, null, (select queue_no from chat_conversation where id=fkid_conversation)
		from ids RETURNING id_message, fkid_chat_conversation)
		insert into chat_participant select nextval('schat_participant'::regclass), id_message, null, null, null, null, true, members.sender, false, members.id, 0
		from newmessage join members on (newmessage.fkid_chat_conversation=members.fkid_conversation);
		""");

	public async Task Execute(IJobExecutionContext context){
		const string paramName = CloseChatAfterDaysParamName;
		// A missing, unparsable, zero or negative value disables the job.
		var close = int.TryParse(phoneSystem.GetParameterValue(paramName), out var val) ? val : 0;

		if (close <= 0)
		{
			logger.LogInformation("CloseChatTask is disabled");
			return;
		}

		logger.LogInformation("Closing all opened external chats to queue older than {Value} days", close);

		// The value placed into the SQL is always a parsed int, so only digits and an optional
		// sign reach the query text.
		await db.ExecuteScalarAsync(string.Format(null, CloseQuery, close), null);

		logger.LogInformation("Closing chat script has been finished successfully");
	}
}
