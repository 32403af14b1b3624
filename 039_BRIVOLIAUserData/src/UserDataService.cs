/*
 * Clears a phone-system user's personal data when the guest checks out or the extension is
 * removed. ClearMandatoryData resets the extension object in memory: its schedules, profile
 * fields, properties and PIN. It also invalidates the password through a scoped service and
 * optionally saves. ClearOptionalData and TasksOnExtensionDelete start the independent cleanups at
 * once and return the running tasks for the caller to await: statistics, files, recordings,
 * database rows, favourites and tokens. Most cleanups catch and log their own exceptions, so one
 * failing step does not stop the others. The two erasures that write to the database share one
 * semaphore, so at most ten of them run at a time on this instance.
 */
using _BRIVOLIA.Push;
using _BRIVOLIA.Recordings;
using _BRIVOLIA.UserData.TokenStorage;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.UserData
{
	using Extension = SOLLAVEX.Configuration.Extension;
	public sealed class UserDataService : IUserDataService, IDisposable
	{
		/// <summary>
		/// Name of the wake-up call statistics. The constructor initializes it once, so that
		/// DeleteWakeupCall can later create entries by number.
		/// </summary>
		public const string CallStatsName = "S_WAKEUPCALLS";

		private readonly ILogger<UserDataService> logger;
		private readonly NpgsqlDataSource dbDataSource;
		private readonly IPhoneSystem phoneSystem;
		private readonly IRecordingsFactory _recordingsFactory;
		private readonly IServiceScopeFactory serviceScope;

		/// <summary>
		/// Shared by EraseChatAndCallHistory and EraseScheduledReports, whatever the caller or
		/// extension. At most ten of their database operations run at a time. It is disposed in
		/// Dispose.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new(10, 10);

		public UserDataService(IServiceScopeFactory serviceScope, ILogger<UserDataService> logger, NpgsqlDataSource dbDataSource, IPhoneSystem phoneSystem, IRecordingsFactory recordingsFactory)
		{
			_recordingsFactory = recordingsFactory;
			this.serviceScope = serviceScope;
			this.logger = logger;
			this.dbDataSource = dbDataSource;
			this.phoneSystem = phoneSystem;

			// Registers the wake-up statistics before any DeleteWakeupCall relies on
			// CreateStatistics for them.
			phoneSystem.InitializeStatistics(CallStatsName);
		}

		/// <summary>
		/// Delete wakeup time statistics for number
		/// </summary>
		/// <param name="number"></param>
		public void DeleteWakeupCall(string number)
		{
			logger.LogTrace("Delete wake-up time for extension: {Number}", number);
			try
			{
				// When CreateStatistics returns null, nothing is deleted. The statistic object is
				// disposed when the method returns.
				using var stat = phoneSystem.CreateStatistics(CallStatsName, number);
				stat?.Delete();
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so the Task.Run that wraps this call still
				// completes successfully.
				logger.LogError(ex, nameof(DeleteWakeupCall));
			}
		}

		/// <summary>
		/// Clear mandatory data
		/// </summary>
		/// <param name="ext"></param>
		public async Task ClearMandatoryData(Extension ext, bool doSave = true)
		{
			var extNumber = ext.Number;

			// Replaces break time and office hours with schedules built from the system's no-break
			// and open rule types.
			ext.BreakTime = new Schedule(phoneSystem.GetRuleHourTypeByType(RuleHoursType.NoBreak));
			ext.Hours = new Schedule(phoneSystem.GetRuleHourTypeByType(RuleHoursType.Open));

			// Logged before the name fields are blanked, so the trace still shows the departing
			// guest's name.
			logger.LogTrace("Check out for extension: {Number} with name {FirstName} {LastName}", extNumber, ext.FirstName, ext.LastName);

			ext.FirstName = string.Empty;
			ext.LastName = string.Empty;
			ext.EmailAddress = string.Empty;
			ext.VMEmailOptions = VMEmailOptionsType.None;
			ext.SetProperty("MOBILENUMBER", string.Empty);
			ext.UserStatus = UserStatusType.Busy;
			// If no forwarding profile with this exact name exists, SetCurrProf logs an error and
			// leaves the current profile unchanged.
			SetCurrProf(ext, "Available");

			ext.Internal = true;
			ext.VoiceMailBox = new(0, 0);
			ext.SetProperty("STARTTIME", string.Empty, description: "Start time for the check in extension");
			// A scope is created because IChangePasswordService is resolved per scope. Leaving the
			// using block disposes the scope and its services.
			var scope = serviceScope.CreateScope();
			using (scope)
			{
				var passwordChanger = scope.ServiceProvider.GetRequiredService<IChangePasswordService>();
				// Awaited without a catch, so a failure here reaches the caller and skips the
				// remaining resets, the save and the phone book cleanup.
				await passwordChanger.InvalidateUserPassword(ext, string.Empty, CancellationToken.None);

				ext.SetProperty("WM_FRIENDLYNAME", "");
				ext.SetProperty("WM_MODERATEPARTICIPANTS", "0");
				ext.SetProperty("WM_PRIVATEROOM", "0");
				ext.SetProperty("WEBMEETING_CLICK_TO_CALL", "0");
				ext.DeleteProperty("AZURE_AD_USER");
				ext.DeleteProperty("AZURE_UPN");
				ext.DeleteProperty("AZURE_USER_ID");
				ext.DeleteProperty("LANGUAGE_OVERRIDE");
				ext.DeleteProperty("C2CID");

				ext.DeleteProperty("QUICKMEETING_KEY");
				ext.DeleteProperty("QUICKMEETING_OPENLINK");

				ext.SetProperty("OFFICEHOURSPROPERTIES", "1");

				ext.SetProvisioningFileProperty();

				// Generate new pin 
				ext.VMPIN = PasswordGenerator.Pin();

				ext.ResetCurrentProfileOverride();
				// Clears only the reference to the image. The file is removed by
				// DeleteContactImage, so callers must read the old name before this method runs if
				// the file is to be deleted too.
				ext.ContactImage = "";

				// With doSave false the caller must save the extension. Phone book entries below
				// are deleted either way.
				if (doSave)
				{
					ext.Save();
				}

				// Delete phone book entries
				foreach (PhoneBookEntry t in ext.GetPhoneBookEntries())
				{
					t.Delete();
				}
			}
		}

		/// <summary>
		/// Delete favorites
		/// </summary>
		/// <param name="extNumber"></param>
		private void DeleteFavorites(string extNumber)
		{
			// Favourites are kept as a group named by this prefix plus the number, for example
			// number 101 gives "___FAVORITES___101". If no such group exists, nothing is deleted.
			var favoriteGroupName = "___FAVORITES___" + extNumber;
			logger.LogTrace("Delete favorites group {FavoriteGroupName}", favoriteGroupName);
			try
			{
				phoneSystem.GetGroupByName(favoriteGroupName)?.Delete();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, nameof(DeleteFavorites));
			}
		}

		/// <summary>
		/// Delete contact image
		/// </summary>
		/// <param name="cntImage"></param>
		private void DeleteContactImage(string cntImage)
		{
			logger.LogTrace("Delete ContactImage: {Image}", cntImage);
			// A null or empty name skips the file step entirely. A name that points to no existing
			// file is skipped as well.
			if (!String.IsNullOrEmpty(cntImage))
			{
				try
				{
					var cntImagePath = Path.Combine(PathUtils.GetUserImagesPath(), cntImage);
					if (File.Exists(cntImagePath))
					{
						File.Delete(cntImagePath);
					}
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "Delete ContactImage");
				}
			}
		}

		/// <summary>
		/// Delete voicemails
		/// </summary>
		/// <param name="number"></param>
		private void DeleteVoiceMail(string number)
		{
			logger.LogTrace("Delete VoiceMails for extension: {Number}", number);
			try
			{
				// Selects only voicemail statistics whose callee equals the number and deletes
				// each record before the audio files are removed.
				using var stats = phoneSystem.InitializeStatistics("S_VOICEMAIL").GetDisposer(x => x["callee"] == number);

				foreach (var st in stats)
				{
					st.Delete();
				}

				// Each file in the extension's voicemail folder is deleted on its own, and a
				// failure is swallowed so one file that can't be removed does not stop the rest.
				// The folder itself is kept.
				var voicemailExtensionPath = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Voicemail", "Extensions", number);
				if (Directory.Exists(voicemailExtensionPath))
				{
					foreach (var voiceMailFile in Directory.GetFiles(voicemailExtensionPath))
					{
						try
						{
							File.Delete(voiceMailFile);
						}
						catch
						{
							//ignore if some error occured when deleting voicemails
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Delete VoiceMails");
			}
		}

		/// <summary>
		/// Delete greetings
		/// </summary>
		/// <param name="number"></param>
		private void DeleteGreetings(string number)
		{
			logger.LogTrace("Delete greetings for extension: {Number}", number);
			try
			{
				var dir = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Voicemail", "Data", number);
				if (Directory.Exists(dir))
				{
					// Removes the extension's greetings folder together with everything inside it.
					Directory.Delete(dir, recursive: true);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, nameof(DeleteGreetings));
			}
		}

		/// <summary>
		/// Delete call recordings
		/// </summary>
		/// <param name="number"></param>
		public async Task DeleteRecordings(string number)
		{
			logger.LogTrace("Delete recordings for extension: {Number}", number);

			try
			{
				var recordingsService = _recordingsFactory.CreateRecordings();
				var recordings = await recordingsService.Lookup(RecordingCallTypeFilter.All, null, null, null, null, null, number, true, null, default, default, default, null, null, null, null, false, CancellationToken.None);
				// One connection is opened and shared by every delete. An exception on any
				// recording ends the loop, and the error is logged below.
				await using var conn = await dbDataSource.OpenConnectionAsync();
				foreach (var recording in recordings)
				{
					await recording.Delete(conn);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "DeleteRecordings");
			}
		}

		/// <summary>
		/// Delete missed calls notifications, audio conferences
		/// </summary>
		/// <param name="number"></param>
		/// <param name="extId"></param>
		private void DeleteStats(string number, int extId)
		{
			logger.LogTrace("Delete missed calls notification for extension: {Number}", number);
			try
			{
				using var misscalls = phoneSystem.InitializeStatistics("S_MISSEDCALLSSTAT").GetDisposer();
				// Deletes only the first missed-call entry whose EXTID matches. The ID is compared
				// as a string, so extId 42 matches "42".
				misscalls.FirstOrDefault(x => x["EXTID"] == extId.ToString())?.Delete();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Delete missed calls");
			}

			logger.LogTrace("Delete audio conferences for extension {Number}", number);
			try
			{
				using var conferences = phoneSystem.InitializeStatistics("S_SCHEDULEDCONF").GetDisposer(x => x["target"] == number);

				// Deletes every scheduled conference whose target is this number.
				conferences.OMDelete();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Delete audio conferences");
			}

			// Called outside any try block, so an exception here faults the task that runs
			// DeleteStats.
			phoneSystem.DeletePushDevices(number, PushExtensions.AllPushes);
		}

		/// <summary>
		/// Deletes all the tokens belonging to the user.
		/// </summary>
		/// <param name="number"></param>
		/// <returns></returns>
		private async Task DeleteTokens(string number)
		{
			try
			{
				// A new scope per call, so the scoped token service is disposed once the deletion
				// finishes.
				using var scope = serviceScope.CreateScope();
				var refreshTokenService = scope.ServiceProvider.GetRequiredService<IRefreshTokenService>();
				await refreshTokenService.DeleteTokens(number, CancellationToken.None);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Can't delete tokens");
			}
		}

		#region Methods related to cleaning voicemails, stats, wakeups and contact images
		/// <summary>
		/// Starts every checkout cleanup at once and returns the tasks without awaiting them; the
		/// caller must await them, for example with Task.WhenAll. Synchronous deletes run on the
		/// thread pool through Task.Run, while the async ones run on the calling thread until their
		/// first await. Unlike TasksOnExtensionDelete, this deletes recordings and keeps tokens.
		/// </summary>
		public Task[] ClearOptionalData(string number, int extId, string cntImage)
		{
			// Create tasks for each delete operation
			var tasks = new Task[]
			{
				Task.Run(() => DeleteWakeupCall(number)),
				Task.Run(() => DeleteContactImage(cntImage)),
				Task.Run(() => DeleteVoiceMail(number)),
				Task.Run(() => DeleteGreetings(number)),
				DeleteRecordings(number),
				Task.Run(() => DeleteStats(number, extId)),
				Task.Run(() => DeleteFavorites(number)),
				EraseChatAndCallHistory(number, false),
				EraseScheduledReports(number)
			};
			return tasks;
		}
		/// <summary>
		/// The same cleanup set for a removed extension, except that tokens are deleted and
		/// recordings are not. A null extension gives an empty array.
		/// </summary>
		public Task[] TasksOnExtensionDelete(DN ext)
		{
			if (ext == null)
			{
				return Array.Empty<Task>();
			}
			// Values are copied before the tasks start, so the lambdas never read the extension
			// later.
			var extId = ext.ID;
			var cntImage = ext.ContactImage;
			var number = ext.Number;

			// Create tasks for each delete operation
			var tasks = new Task[]
			{
				DeleteTokens(number),
				Task.Run(() => DeleteWakeupCall(number)),
				Task.Run(() => DeleteContactImage(cntImage)),
				Task.Run(() => DeleteVoiceMail(number)),
				Task.Run(() => DeleteGreetings(number)),
				Task.Run(() => DeleteStats(number, extId)),
				Task.Run(() => DeleteFavorites(number)),
				EraseChatAndCallHistory(number, extensionDeleted: true),
				EraseScheduledReports(number)
			};
			return tasks;
		}
		#endregion

		/// <summary>
		/// Delete call history
		/// </summary>
		/// <param name="number"></param>
		private async Task EraseChatAndCallHistory(string number, bool extensionDeleted)
		{
			logger.LogTrace("Delete myphone call history for {Number}", number);
			try
			{
				await _semaphore.WaitAsync();
				await using var conn = await dbDataSource.OpenConnectionAsync();

				// All commands go in one batch, sent in a single round trip and run in the order
				// they were added.
				await using var batch = conn.CreateBatch();
				// Chat conversations are adjusted only on checkout. For a deleted extension, only
				// call history is removed.
				if (!extensionDeleted)
				{
					// Marks the user's type-0 memberships as removed, but only in conversations
					// whose result is not yet finished.
					batch.BatchCommands.Add(new NpgsqlBatchCommand("update chat_conversation_member set is_removed=true\r\nwhere is_removed=false and type = 0 and participant_no = $1\r\nand (select is_finished from chat_results where chat_conversation_member.fkid_conversation=chat_results.fkid_conversation) = false;")
					{
						Parameters = { new NpgsqlParameter { Value = number } }
					});
					// Relies on the update above: any unfinished result left with no active type-0
					// members is closed and stamped with the current time.
					batch.BatchCommands.Add(new NpgsqlBatchCommand("update chat_results set is_finished=true, close_reason=6, closed_at=now()\r\nwhere not is_finished\r\nand (select count(*) from chat_conversation_member where type = 0 and chat_conversation_member.fkid_conversation=chat_results.fkid_conversation and not is_removed) = 0;"));
					// Deletes the messages reached through participant rows of the user's type-0
					// memberships. This runs before the conversations are deleted.
					batch.BatchCommands.Add(new NpgsqlBatchCommand("delete from chat_message using chat_participant, chat_conversation_member\r\nwhere chat_conversation_member.id=chat_participant.fkid_chat_conversation_member and fkid_message=id_message and chat_conversation_member.participant_no=$1 and chat_conversation_member.type=0;")
					{
						Parameters = { new NpgsqlParameter { Value = number } }
					});
					// Deletes every conversation in which the user has a type-0 membership.
					batch.BatchCommands.Add(new NpgsqlBatchCommand("delete from chat_conversation using chat_conversation_member\r\nwhere chat_conversation.id= chat_conversation_member.fkid_conversation and chat_conversation_member.participant_no=$1 and chat_conversation_member.type=0;")
					{
						Parameters = { new NpgsqlParameter { Value = number } }
					});
					// Rebuilds the party string of each conversation from its active members and
					// updates only the rows where it changed. For example, members 101 (no pbx)
					// and 200 on pbx "b" give "101:200@b".
					batch.BatchCommands.Add(new NpgsqlBatchCommand("with real as \r\n(select chat_conversation.id, party,\r\nSTRING_AGG(\r\n\tcase when chat_conversation_member.participant_pbx = '' then chat_conversation_member.participant_no\r\n\telse chat_conversation_member.participant_no || '@' || chat_conversation_member.participant_pbx end, \r\n\t':' ORDER BY chat_conversation_member.participant_no, chat_conversation_member.participant_pbx ASC) as real_party\r\nfrom chat_conversation\r\njoin chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed)\r\nwhere (is_external = false or (select not is_finished from chat_results where fkid_conversation = chat_conversation.id))\r\ngroup by chat_conversation.id)\r\nupdate chat_conversation set party = real_party \r\nfrom real where chat_conversation.id=real.id and real.party <> real_party;"));
				}

				// Call history is removed in both modes.
				batch.BatchCommands.Add(new NpgsqlBatchCommand("DELETE FROM myphone_callhistory_v14 WHERE dnowner = $1;")
				{
					Parameters = { new NpgsqlParameter { Value = number } }
				});
				batch.BatchCommands.Add(new NpgsqlBatchCommand("SELECT sp_delete_mcm_entity_cl_call_history($1);")
				{
					Parameters = { new NpgsqlParameter { Value = number } }
				});

				await batch.ExecuteNonQueryAsync();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, nameof(EraseChatAndCallHistory));
			}
			finally
			{
				// Always released, so a failed batch does not hold one of the ten slots.
				_semaphore.Release();
			}
		}

		private async Task EraseScheduledReports(string number)
		{
			logger.LogTrace("Delete scheduled reports for {Number}", number);
			const string cmdScheduledReports = "DELETE FROM public.scheduled_reports " +
											   "WHERE dn = :number;";
			try
			{
				await _semaphore.WaitAsync();
				await using NpgsqlCommand command = dbDataSource.CreateCommand(cmdScheduledReports);
				command.Parameters.AddWithValue("number", number);
				// A timeout of zero lets the delete wait as long as it needs.
				command.CommandTimeout = 0;
				await command.ExecuteNonQueryAsync();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, nameof(EraseScheduledReports));
			}
			finally
			{
				_semaphore.Release();
			}
		}

		#region Helpers
		/// <summary>
		/// Sets profile
		/// </summary>
		private void SetCurrProf(Extension ext, string profName)
		{
			// Picks the first forwarding profile whose name matches exactly.
			var profile = ext.FwdProfiles.FirstOrDefault(x => x.Name == profName);

			if (profile != null)
			{
				ext.CurrentProfile = profile;
				return;
			}

			logger.LogError("The profile couldn't be set because the '{ProfName}' profile doesn't exist", profName);
		}

		public void Dispose()
		{
			// Only the semaphore needs disposing. The connections and commands are disposed where
			// they are used.
			_semaphore.Dispose();
		}

		#endregion
	}
}
