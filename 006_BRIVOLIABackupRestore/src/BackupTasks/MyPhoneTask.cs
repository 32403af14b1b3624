/*
 * Saves chat, chat-template, MyPhone call history and scheduled-report tables from the MyPhone
 * database, only when MyPhone history is included. The five chat tables share one
 * RequiresTransaction value and the three template tables another, while the last two tables have
 * no entry. The progress maximum is fixed at the ten listed tables.
 */
using _BRIVOLIA.Filesystem.Local;
using ExtensionUtils;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class MyPhoneTask : BaseDBTask
	{
		public MyPhoneTask(_brivoliaBackup owner) : base(owner)
		{
			Name = "Saving MyPhone History";
			Description = "Saving MyPhone History...";
			HasProgress = true;
			CurrentProgressValue = 0;
			SkipTask = () => !owner.Options.IncludeMyPhoneHistory;
			Tables.Add("chat_conversation");
			Tables.Add("chat_conversation_member");
			Tables.Add("chat_participant");
			Tables.Add("chat_message");
			Tables.Add("chat_results");
			Tables.Add("chattemplate_category");
			Tables.Add("chattemplate_language");
			Tables.Add("chattemplate");
			RequiresTransaction["chat_conversation"] = "2";
			RequiresTransaction["chat_conversation_member"] = "2";
			RequiresTransaction["chat_participant"] = "2";
			RequiresTransaction["chat_message"] = "2";
			RequiresTransaction["chat_results"] = "2";
			RequiresTransaction["chattemplate_category"] = "3";
			RequiresTransaction["chattemplate_language"] = "3";
			RequiresTransaction["chattemplate"] = "3";
			Tables.Add("myphone_callhistory_v14");
			Tables.Add("scheduled_reports");
			MaxProgressValue = Tables.Count;
			MaxProgressFixed = true;
		}

		protected override IDbOperationAsync DbOperation => Owner.DbMyPhone;
	}
}
